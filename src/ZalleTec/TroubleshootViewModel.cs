/*
 * Runs a diagnostic pass on a background worker and builds a text report for the troubleshooting
 * window. The report covers the OS, updater and CLR versions, installed .NET Framework folders,
 * proxy settings, clock and time zone, and whether the service URL answers with the expected page.
 * Each step sends its text as progress state, and the UI-thread progress handler appends it to
 * Status and moves the bar, so the report grows while the work runs. The window can also copy the
 * report, open the log folder and toggle stream transfer through the registry value that the
 * install view model reads at startup.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Worms.UI.WPF.Commands;
using Worms.UI.WPF.ViewModels;
using Microsoft.Win32;
using NLog;

namespace ZalleTec
{
    public class TroubleshootViewModel : ViewModelBase
    {
        public TroubleshootViewModel(ConnectionViewModel connectionViewModel)
        {
            connectionViewModel_ = connectionViewModel;
            // Progress reporting must be enabled or ReportProgress throws; cancellation is not
            // enabled, so a run that has started always finishes.
            backgroundWorker_ = new BackgroundWorker { WorkerReportsProgress = true };
            backgroundWorker_.DoWork += DoTroubleshooting_;
            backgroundWorker_.ProgressChanged += TroubleshootingProgressChanged;
            backgroundWorker_.RunWorkerCompleted += TroubleshootingCompleted;
        }

        public string Status
        {
            get { return status_; }
            // Each set raises a change, so appending with += updates the bound text.
            set
            {
                status_ = value;
                RaisePropertyChanged("Status");
            }
        }

        /// <summary>
        /// Backed by DisableStreamTransfer in the current user's updater key; a missing key or
        /// value reads as false.
        /// </summary>
        public bool StreamingDisabled
        {
            get
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey("Software\\JALLERA\\Updater", false))
                    {
                        if (key != null)
                        {
                            return (int) key.GetValue("DisableStreamTransfer", 0) > 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger_.Error(ex, "Could not find 'DisableStreamTransfer' key in registry");
                }
                return false;
            }
            set
            {
                try
                {
                    // Opened writable. When the key does not exist, nothing is created or written,
                    // yet the change notification is still raised.
                    using (var key = Registry.CurrentUser.OpenSubKey("Software\\JALLERA\\Updater", true))
                    {
                        if (key != null)
                        {
                            key.SetValue("DisableStreamTransfer", value ? 1 : 0);
                        }
                    }
                    RaisePropertyChanged("StreamingDisabled");
                }
                catch (Exception ex)
                {
                    logger_.Error(ex, "Could not find 'DisableStreamTransfer' key in registry");
                }
            }
        }

        public int TroubleshootProgress
        {
            get { return troubleshootProgress_; }
            set
            {
                troubleshootProgress_ = value;
                RaisePropertyChanged("TroubleshootProgress");
            }
        }

        public ICommand StartTroubleshootCommand
        {
            // Created lazily; TroubleshootingCompleted relies on this field being set, which holds
            // because a run can only start through this command.
            get { return startTroubleshootCommand_ ?? (startTroubleshootCommand_ = new DelegateCommand(OnStartTroubleshooting_, CanTroubleshoot_)); }
        }

        public ICommand CopyToClipboardCommand
        {
            get { return copyToClipboardCommand_ ?? (copyToClipboardCommand_ = new DelegateCommand(OnCopyToClipboard_)); }
        }

        public ICommand OpenLogDirCmd
        {
            get
            {
                return openLogDirCmd_
                       ?? (openLogDirCmd_ = new DelegateCommand(() =>
                           {
                               try
                               {
                                   System.Diagnostics.Process.Start(App.LogDirectoryPath);
                               }
                               catch (Exception e)
                               {
                                   logger_.Error(e, "Failed to open log directory");
                               }
                           }));
            }
        }

        private void OnStartTroubleshooting_()
        {
            // IsBusy guards against a second RunWorkerAsync, which throws while a run is active.
            if (!backgroundWorker_.IsBusy)
            {
                // The wait cursor is set here on the UI thread and cleared in
                // TroubleshootingCompleted.
                Mouse.OverrideCursor = Cursors.Wait;
                backgroundWorker_.RunWorkerAsync();
            }
        }

        private bool CanTroubleshoot_()
        {
            return !backgroundWorker_.IsBusy;
        }

        private void OnCopyToClipboard_()
        {
            try
            {
                logger_.Info(Status);
                // The whole accumulated report is logged and then copied; clipboard access can
                // fail while another process holds the clipboard, hence the catch.
                Clipboard.SetDataObject(Status);
            }
            catch (Exception e)
            {
                logger_.Error(e);
            }
        }

        private void TroubleshootingProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            TroubleshootProgress = e.ProgressPercentage;
            // Runs on the UI thread, so Status grows without locking; a report with no state text
            // only moves the bar.
            Status += e.UserState?.ToString();
        }

        private void DoTroubleshooting_(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread, touches no UI, and reaches the window only through
            // ReportProgress.
            BackgroundWorker worker = sender as BackgroundWorker;
            worker.ReportProgress(0, "Running Troubleshooting Wizard...\n" +
                "Operating System: " + Environment.OSVersion + "\n" +
                "ZalleTec.exe version: " + Assembly.GetExecutingAssembly().GetName().Version + "\n" +
                "CLR Version: " + Environment.Version + "\n");

            // Gather .NET info
            worker.ReportProgress(5, ".NET Frameworks installed:\n");
            var dotNetFrameworkPath = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), @"Microsoft.NET\Framework");
            var dotNetFrameworkDirs = Directory.GetDirectories(dotNetFrameworkPath);
            foreach (var net in dotNetFrameworkDirs)
            {
                // Keeps only the folder name below the Framework directory; for example
                // "...\Framework\v4.0.30319" becomes "v4.0.30319".
                worker.ReportProgress(5, net.Substring(dotNetFrameworkPath.Length + 1) + "\n");
            }

            // Gather data about connection
            worker.ReportProgress(10, "\nProxy Settings:\n  Proxy Mode: " + connectionViewModel_.ProxyMode + "\n");
            if (connectionViewModel_.ProxyMode == ProxyModeEnum.ProxyManual)
            {
                // Only the proxy URL and user are reported; the proxy password is left out.
                worker.ReportProgress(10, "  Proxy Server: '" + connectionViewModel_.ProxyServerUrl + "'\n  Proxy User: '" + connectionViewModel_.ProxyUser + "'\n");
            }

            DateTime now = DateTime.UtcNow;
            // The clock is reported because message security rejects messages whose timestamps are
            // too far from the server's time.
            worker.ReportProgress(20, string.Format("\nChecking time...\nComputer time (in UTC): {0}\n", now));
            // Picks the daylight or standard name depending on whether daylight saving applies at
            // this moment.
            string timeZone = TimeZone.CurrentTimeZone.IsDaylightSavingTime(DateTime.Now)
                                  ? TimeZone.CurrentTimeZone.DaylightName
                                  : TimeZone.CurrentTimeZone.StandardName;
            worker.ReportProgress(40, "Current TimeZone: " + timeZone);

            // Test Http connection
            var maskedLicenseKey = string.IsNullOrEmpty(connectionViewModel_.UpdateServerPassword) ? "" : "********";
            worker.ReportProgress(60, "\nAttempting to open HTTP connection with update service...\n  Service URL: '" + connectionViewModel_.UpdateServerUrl + "'\n  Client ID: '" + connectionViewModel_.UpdateServerUser + "'\n  License Key: '" + maskedLicenseKey + "'\n");


            try
            {
                // Open a request to updater service and output the response stream.
                var request = (HttpWebRequest)WebRequest.Create(connectionViewModel_.UpdateServerUrl);

                request.Method = "GET";
                request.Accept = "text/html, application/xhtml+xml, */*";
                request.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
                // Bypasses caches so the check reflects the live network path.
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                var response = (HttpWebResponse)request.GetResponse();

                worker.ReportProgress(70, "  HTTP Response: " + response.StatusCode + "\n");
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var reader = new StreamReader(response.GetResponseStream());
                    // Lowercased so that both checks ignore case; the page counts as the service
                    // only if it holds both an XML declaration and the word "updaterservice".
                    var text = reader.ReadToEnd().ToLower();
                    if (!(Regex.IsMatch(text, @"<\?xml")
                        && Regex.IsMatch(text, "updaterservice")))
                    {
                        worker.ReportProgress(80,
                                              "  !!! Response was not the expected page.\n" +
                                              "  The updater service may be unreachable.\n" +
                                              "  Check your proxy settings and consult with your network administrator.\n");
                    }
                    else
                    {
                        worker.ReportProgress(90, "  Updater service is reachable.\n");
                    }
                }
                response.Close();
            }
            catch (Exception ex)
            {
                // The inner exception text is appended because it can carry the underlying network
                // error.
                var text = "Exception while attempting to connect: " + ex.Message + "\n";
                if (ex.InnerException != null)
                {
                    text += "  Inner exception: " + ex.InnerException.Message + "\n";
                }
                text += "Check your update server and proxy settings" +
                    " and consult with your network administrator.\n";
                worker.ReportProgress(90, text);
            }
            worker.ReportProgress(100, "\nWizard finished.");
        }

        void TroubleshootingCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Mouse.OverrideCursor = null;
            // Re-queries CanExecute so the start button is enabled again now that IsBusy is false.
            startTroubleshootCommand_.RaiseCanExecuteChanged();
        }

        private string status_;
        private ConnectionViewModel connectionViewModel_;
        private BackgroundWorker backgroundWorker_;
        private int troubleshootProgress_;
        private DelegateCommand startTroubleshootCommand_;
        private DelegateCommand copyToClipboardCommand_;
        private ICommand openLogDirCmd_;
        private static readonly Logger logger_ = LogManager.GetLogger(nameof(TroubleshootViewModel));
    }
}
