/*
 * Connects to an update service through two WCF client proxies, caches the installation sets it
 * offers, and downloads and launches a chosen Windows Installer package. ConnectToHost must
 * succeed before anything else. It sets the process-wide default web proxy, builds a
 * message-secured proxy that fetches the set list, and only then builds a separate streamed proxy
 * for bulk transfer. Download calls DownloadInstallSet, which polls the server until the file is
 * ready and returns either a whole byte array or a length-tagged stream. Download writes that
 * result to disk and reports progress through a BackgroundWorker. Install hands the file to
 * msiexec, and the registry lookups read the locally installed version that callers compare
 * against.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Threading;
using System.Windows;
using System.ComponentModel;
using System.Net;
using MsiGen.Core;
using Microsoft.Win32;
using NLog;
using UpdaterService;
using Worms.Tools.ExtensionMethods;

namespace ZalleTec
{
    public class InstallClientCore
    {
        private class TestProxy : IWebProxy
        {
            public Uri GetProxy(Uri destination)
            {
                return new Uri("http://localhost");
            }

            public bool IsBypassed(Uri host)
            {
                return false;
            }

            public ICredentials Credentials { get; set; }
        }

        /// <summary>
        /// Pairs a download stream with the byte length the server reports through a separate call,
        /// so progress can be computed without asking the stream for its own length.
        /// </summary>
        public class SizedStream
        {
            public long Length;
            public Stream Stream;
        }


        public InstallClientCore()
        {
            installationSets_ = new Collection<InstallationSet>();
        }

        /// <summary>
        /// Finalizer closes or aborts any open channels if the owner never called Disconnect.
        /// </summary>
        ~InstallClientCore()
        {
            Disconnect();
        }

        /// <summary>
        /// Only the main proxy is checked; the stream proxy is created and cleared together with
        /// it, so after ConnectToHost or Disconnect returns the two are both set or both null.
        /// </summary>
        public bool IsConnected
        {
            get { return clientProxy_ != null; }
        }

        /// <summary>
        /// Replaced wholesale by the server's collection on each successful connect; until then it
        /// is the empty collection made by the constructor.
        /// </summary>
        public Collection<InstallationSet> InstallationSets
        {
            get { return installationSets_; }
        }

        /// <summary>
        /// Raised with true once the set list has been fetched; ShowException receives connection
        /// failures, wrapped in a plainer message when credentials are rejected.
        /// </summary>
        public event Action<bool> InstallationSetsUpdated;
        public event Action<Exception> ShowException;

        /// <summary>
        /// Connect to the server and download the installation sets
        /// Returns false if connection fails
        /// </summary>
        public bool ConnectToHost(ConnectionData cxn)
        {
            // A second call while connected returns at once without refetching the set list, even
            // if cxn differs from the first call.
            if (IsConnected)
            {
                return true;
            }
            if (cxn.IsConnectionInformationMissing )
            {
                return false;
            }
            log_.Debug("Connecting to host");
            // Large message and array quotas plus ten-minute timeouts let a whole installer travel
            // as one MTOM-encoded byte array through GetInstallationFile; message security sends
            // the client id and license key as user name credentials.
            WSHttpBinding binding = new WSHttpBinding {MaxReceivedMessageSize = 250000000, MessageEncoding = WSMessageEncoding.Mtom};
            binding.ReaderQuotas.MaxArrayLength = 250000000;
            binding.OpenTimeout = new TimeSpan(0, 10, 0);
            binding.ReceiveTimeout = new TimeSpan(0, 10, 0);
            binding.SendTimeout = new TimeSpan(0, 10, 0);
            binding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            binding.Security.Mode = SecurityMode.Message;

            // The choice is written to WebRequest.DefaultWebProxy, which is global to the process,
            // so it also applies to other HTTP work in the process and outlasts this call.
            if (cxn.ProxyMode == ProxyModeEnum.ProxyDefault && cxn.ProxyUser.IsEqualToCI("UseNullTestProxy"))
            {
                WebRequest.DefaultWebProxy = new TestProxy();
            }
            else if (cxn.ProxyMode == ProxyModeEnum.ProxyDefault)
            {
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
            } 
            else if (cxn.ProxyMode == ProxyModeEnum.ProxyManual)
            {
                WebProxy proxy = new WebProxy(cxn.ProxyUrl, false);
                proxy.Credentials = new NetworkCredential(cxn.ProxyUser, cxn.ProxyPass);
                WebRequest.DefaultWebProxy = proxy;
            }
            else // ProxyNone
            {
                WebRequest.DefaultWebProxy = null;
            }

            // The DNS identity is the name the service certificate must match for message security
            // to accept the server.
            var endpointAddress = new EndpointAddress(new Uri(cxn.ServerUrl),
                                                        EndpointIdentity.CreateDnsIdentity(
                                                            "services.updater.example"),
                                                        new AddressHeader[] {});

            // Assigned before the try so the catch below can abort it; IsConnected reports true
            // from here on unless the catch resets it.
            clientProxy_ = new UpdaterServiceProxy(binding, endpointAddress);

            try
            {
                clientProxy_.ClientCredentials.UserName.UserName = cxn.ClientId;
                clientProxy_.ClientCredentials.UserName.Password = cxn.LicenseKey;
                // ChainTrust accepts the service certificate only if it chains to a trusted root.
                clientProxy_.ClientCredentials.ServiceCertificate.Authentication.CertificateValidationMode =
                    X509CertificateValidationMode.ChainTrust;

                log_.Debug("Getting installation sets");
                try
                {
                    installationSets_ = clientProxy_.GetInstallationSets();
                }
                catch (Exception)
                {
                    // With the default proxy, one retry is made with no proxy at all; in manual or
                    // no-proxy mode the first error goes straight to the outer handler, as does a
                    // failure of the retry.
                    if (cxn.ProxyMode == ProxyModeEnum.ProxyDefault)
                    {
                        WebRequest.DefaultWebProxy = null;
                        // The failed call faults the channel, so the retry needs a new one.
                        clientProxy_.Abort();
                        clientProxy_ = new UpdaterServiceProxy(binding, endpointAddress);
                        clientProxy_.ClientCredentials.UserName.UserName = cxn.ClientId;
                        clientProxy_.ClientCredentials.UserName.Password = cxn.LicenseKey;
                        clientProxy_.ClientCredentials.ServiceCertificate.Authentication.CertificateValidationMode =
                            X509CertificateValidationMode.ChainTrust;
                        installationSets_ = clientProxy_.GetInstallationSets();
                    }
                    else
                    {
                        throw;
                    }
                }
                if (InstallationSetsUpdated != null) InstallationSetsUpdated(true);
            }
            catch (SystemException e)
            {
                // The inner exception's message, when there is one, is used both for logging and
                // for recognising rejected credentials.
                string message = e.Message;
                bool isInnerException = (e.InnerException != null);
                if (isInnerException )
                {
                    message = e.InnerException.Message;
                }
                log_.Error(message, e);

                if (ShowException != null)
                {
                    // Credential rejection is recognised by this text and replaced by a plain
                    // message that keeps the original exception as its inner exception.
                    if (message.Contains("At least one security token in the message could not be validated"))
                    {
                        ShowException.Invoke(new Exception("Either the client id or license key is invalid", isInnerException?e.InnerException:e));
                    }
                    else
                    {
                        ShowException.Invoke(e);
                    }
                }

                // Abort rather than Close, since the channel may be faulted; clearing the field
                // puts IsConnected back to false so that a later call tries again.
                clientProxy_.Abort();
                clientProxy_ = null;
                return false;
            }

            // The stream proxy is built only after the set list has arrived, on a streamed binding
            // with the same size limits and timeouts, so large files are read in chunks instead of
            // being buffered whole.
            BasicHttpBinding streamBinding = new BasicHttpBinding();
            streamBinding.TransferMode = TransferMode.Streamed;
            streamBinding.MaxReceivedMessageSize = 250000000;
            streamBinding.ReaderQuotas.MaxArrayLength = 250000000;
            streamBinding.OpenTimeout = new TimeSpan(0, 10, 0);
            streamBinding.ReceiveTimeout = new TimeSpan(0, 10, 0);
            streamBinding.SendTimeout = new TimeSpan(0, 10, 0);

            var streamEndpointAddress = new EndpointAddress(new Uri(cxn.ServerUrl.TrimEnd().TrimEnd('/') + "/stream"), new AddressHeader[] {});
            streamClientProxy_ = new UpdaterStreamServiceProxy(streamBinding, streamEndpointAddress);

            return true;
        }

        public void Disconnect()
        {
            if (IsConnected)
            {
                log_.Debug("Disconnecting");
                // If Close throws, for example on a faulted channel, both proxies are aborted
                // instead; either way the fields are cleared, so IsConnected becomes false.
                try
                {
                    clientProxy_.Close();
                    streamClientProxy_?.Close();
                }
                catch
                {
                    clientProxy_.Abort();
                    streamClientProxy_?.Abort();
                }
                clientProxy_ = null;
                streamClientProxy_ = null;
            }
        }

        public void LogToServer(string message)
        {
            // Precondition: connected. When it is not, clientProxy_ is null and this throws
            // NullReferenceException.
            clientProxy_.LogClientMessage(message);
        }

        public void Install(string filename, bool interactiveMode, bool downgrade)
        {
            // The path is quoted so that a name containing spaces reaches msiexec as one argument.
            string args = "/i \"" + filename + "\"";
            try
            {
                // base install log enable on registry setting
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\JALLERA\\Updater", false);
                // A LogEnable value above zero adds a verbose log. A value that is not a DWORD
                // makes the cast throw; the outer catch logs it, and the install goes ahead
                // without a log.
                if (key != null && (int)key.GetValue("LogEnable", 0) > 0)
                {
                    try
                    {
                        // First try to log to logs directory
                        Directory.CreateDirectory("logs"); // does nothing if exists
                        // Both log paths are relative to the process's current directory; if
                        // creating the logs folder fails, the log goes into that directory itself.
                        args += " /l* logs/Installer.log";
                    }
                    catch
                    {
                        args += " /l* Installer.log";
                    }
                }
                key?.Close();
            }
            catch (Exception ex)
            {
                log_.Error(ex);
            }

            // for downgrade, force installer to reinstall
            if (downgrade)
            {
                // REINSTALLMODE=amus makes msiexec rewrite all files, machine and user registry
                // entries and shortcuts, which is needed when the package is not newer than the
                // installed one.
                args += " REINSTALLMODE=amus";
            }
            // Switch to on / off below for interactive mode, to use the built-in (set in the parent)
            // or none for silent installation and inherited parent UI level
            if(!interactiveMode) { 
                // /qb shows only a basic progress UI with no prompts; in interactive mode no UI
                // switch is passed, so msiexec uses its default full UI.
                args += " /qb";
            }
            
            log_.Debug("Running msiexec.exe " + args);
            ProcessStartInfo info = new ProcessStartInfo("msiexec.exe", args);
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            // The process is started and not waited for. Disposing the Process object releases its
            // handle without ending msiexec, so Install returns while the installation is still
            // running.
            using (var process = new Process())
            {
                process.StartInfo = info;
                process.Start();
            }
        }

        public void Download(Guid installationSetId, string destination, bool useStream, BackgroundWorker worker, DoWorkEventArgs e)
        {
            log_.Info("Downloading installer file");

            // result is null after a cancel, and then nothing is written and no final progress is
            // reported.
            object result = DownloadInstallSet(installationSetId, useStream, worker, e);
            if (result != null)
            {
                log_.Debug("Writing installer file to temp directory");
                // A SizedStream is copied only when streaming was requested; otherwise result is
                // treated as the byte array from the buffered call.
                var ss = result as SizedStream;
                if (useStream && ss != null)
                {
                    using (ss.Stream)
                    using (FileStream fs = File.Create(destination))
                    {
                        byte[] buffer = new byte[8192];
                        int bytesRead;
                        long totalRead = 0;
                        // Copies in 8 KB chunks and checks for cancellation before each write; on
                        // a cancel the partial file is closed and deleted before returning.
                        while ((bytesRead = ss.Stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (worker.CancellationPending)
                            {
                                log_.Debug("User cancelled operation");
                                e.Cancel = true;
                                fs.Close();
                                File.Delete(destination);
                                return;
                            }
                            fs.Write(buffer, 0, bytesRead);
                            totalRead += bytesRead;
                            // Maps bytes read onto 10 to 90 percent, after the 0 to 10 used while
                            // waiting for the file. Example: 500 of 1000 bytes gives 80*500/1000 +
                            // 10 = 50.
                            worker.ReportProgress((int)((80 * totalRead) / ss.Length) + 10);
                        }
                    }
                }
                else
                {
                    var bytes = result as byte[];
                    if (bytes != null)
                    {
                        File.WriteAllBytes(destination, bytes);
                    }
                }
                worker.ReportProgress(100, "Completed.\n");
            }
        }

        public InstallationSet GetLatestAvailableInstallSet(string product)
        {
            // Picks the highest Version among the cached sets for this product; null when the
            // product has no sets.
            return installationSets_.Where(i => (i.Product == product)).OrderByDescending(i => i.Version).FirstOrDefault();
        }

        public InstallationSet GetInstallationSet(Guid installationSetId)
        {
            // null when no cached set has this id.
            return installationSets_.FirstOrDefault(iset => (iset.ID == installationSetId));
        }

        /// <summary>
        /// Looks in registry to find the installed version of product
        /// 
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        public Version GetInstalledVersion(string product)
        {
            if (product == null)
            {
                log_.Error("Argument 'product' is null, can't look up installed version");
                return new Version(0, 0, 0, 0);
            }

            Version version = null;

            // check registry for current version of product HKCU first
            try
            {
                // Check HKCU     
                version = GetVersionFromRegistry_(product, Registry.CurrentUser);

                // if not found check HKLM
                if (version == null)
                {
                    version = GetVersionFromRegistry_(product, Registry.LocalMachine);
                }
            }
            catch (Exception ex)
            {
                log_.Error(ex, "Unable to access registry.");
            }

            // found
            if (version != null)
            {
                return version;
            }

            // default version of 0.0.0.0 (aka -Infinity)
            log_.Warn("No version found in the registry for " + product);
            return new Version(0, 0, 0, 0);
        }

        /// <summary>
        /// Looks within a specified hive (top key in the registry hierarchy) to find the version of a product
        /// Returns null if not found
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        private Version GetVersionFromRegistry_(string product, RegistryKey hive)
        {
            var key = hive.OpenSubKey("Software\\JALLERA\\" + product, false);

            if (key != null)
            {
                var version = new Version((string)key.GetValue("Version", "0.0.0.0"));
                log_.Info(string.Format("Version {0} found for {1} found in {2}", version, product, hive.Name));
                key.Close();
                return version;
            }
            return null;
        }

        private object DownloadInstallSet(Guid installationSetId, bool useStream, BackgroundWorker worker, DoWorkEventArgs e)
        {
            if (worker != null)
            {
                worker.ReportProgress(0,"Requesting installer file from server...\n");
            }

            string status = "";
            // Polls until the server reports exactly "Ready"; any other status, including error
            // text, keeps the loop going.
            while (status != "Ready")
            {
                log_.Info("Retrieving installer file status:");
                status = clientProxy_.GetInstallationFileStatus(installationSetId);
                if (worker != null)
                {
                    if (worker.CancellationPending)
                    {
                        log_.Debug("User cancelled operation");
                        e.Cancel = true;
                        return null;
                    }
                    worker.ReportProgress(5, "Server reports: " + status + "\n");
                    log_.Info(status);
                }
            
                if (status != "Ready")
                {
                    if (worker != null)
                    {
                        worker.ReportProgress(5, "Will try again in 20 seconds...\n");
                    }
                    // The twenty-second wait is split into forty half-second sleeps so that a
                    // cancel request is noticed within about half a second.
                    for (int i = 0;i < 40;i++) // cancellable wait
                    {
                        Thread.Sleep(500);
                        if (worker != null && worker.CancellationPending)
                        {
                            log_.Debug("User cancelled operation");
                            e.Cancel = true;
                            return null;
                        }
                    }
                }
            }
            // The progress values here (0 when requesting, 5 while waiting, 10 before transfer)
            // sit below the 10 to 90 range that Download uses for the copy.
            if (worker != null) worker.ReportProgress(10, "Downloading installer file...\n");

            log_.Info("Retrieving installer file from server");
            if (useStream)
            {
                // The length comes from its own call and becomes the divisor for Download's
                // progress; Download then reads and disposes the stream.
                long length = streamClientProxy_.GetInstallationFileStreamLength(installationSetId);
                Stream stream = streamClientProxy_.GetInstallationFileStream(installationSetId);
                if (worker != null && worker.CancellationPending)
                {
                    log_.Debug("User cancelled operation");
                    e.Cancel = true;
                    return null;
                }
                return new SizedStream() { Length = length, Stream = stream};
            }
            else
            {
                // Returns the whole file in one buffered message, capped by the 250,000,000-byte
                // quotas set in ConnectToHost.
                var data = clientProxy_.GetInstallationFile(installationSetId);
                if (worker != null && worker.CancellationPending)
                {
                    log_.Debug("User cancelled operation");
                    e.Cancel = true;
                    return null;
                }
                return data;
            }
        }

        private Collection<InstallationSet> installationSets_;
        private UpdaterServiceProxy clientProxy_;
        private UpdaterStreamServiceProxy streamClientProxy_;
        private static readonly Logger log_ = LogManager.GetLogger("InstallClientCore");
    }
}
