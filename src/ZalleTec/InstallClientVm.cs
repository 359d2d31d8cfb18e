/*
 * Drives the updater's three-page window (connection, version choice, download) over one shared
 * InstallClientCore, or runs unattended when a product is given. Child view models report back
 * through events. A connection result moves to the version page or shuts the application down. A
 * download request picks the target path and opens the download page, and download completion
 * optionally runs the installer before shutting the application down. Page visibility derives from
 * a single enum field, so exactly one page is visible at a time.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using Worms.UI.WPF.ViewModels;
using Microsoft.Win32;
using NLog;

namespace ZalleTec
{
    public class InstallClientVm : ViewModelBase
    {
        public ConnectionViewModel ConnectionViewModel { get; set; }
        public VersionViewModel VersionViewModel { get; set; }
        public DownloadViewModel DownloadViewModel { get; set; }

        public Visibility ConnectionWindowVisibility
        {
            get { return ( uiPage_ == UIPages.Connection ) ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility VersionWindowVisibility
        {
            get { return (uiPage_ == UIPages.Version) ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility DownloadWindowVisibility
        {
            get { return (uiPage_ == UIPages.Download) ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// A null product means interactive mode; otherwise the newest cached set for that product
        /// is downloaded and installed at once, which needs installClientCore to be connected
        /// already.
        /// </summary>
        public InstallClientVm(InstallClientCore installClientCore, ConnectionData connectionData, string product)
        {
            interactiveMode_ = (product == null);
            installClientCore_ = installClientCore;

            this.ConnectionViewModel = new ConnectionViewModel(installClientCore_, connectionData);
            this.ConnectionViewModel.ConnectionEvent += ConnectionHandler_;
             
            this.VersionViewModel = new VersionViewModel(installClientCore_);
            this.VersionViewModel.StartDownload += DownloadHandler_;

            this.DownloadViewModel  = new DownloadViewModel(installClientCore_);
            this.DownloadViewModel.DownloadComplete += DownloadCompleteHandler_;

            // Connection and download errors raised by the core are logged and shown in a window.
            installClientCore_.ShowException += ShowExceptionMsgBox_;

            // Only in GUI or manual mode, check if we use stream or not.
            if (interactiveMode_)
            {
                try
                {
                    // Streaming stays on unless DisableStreamTransfer holds a nonzero value; a
                    // missing key keeps it on, and a read error leaves the default of true. In
                    // unattended mode this is never read, so streaming is used there.
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\JALLERA\\Updater", false))
                        useStream_ = (key == null || (int)key.GetValue("DisableStreamTransfer", 0) == 0);
                }
                catch (Exception e)
                {
                    log_.Warn(e);
                }
                SetUIPage_(UIPages.Connection);
            }
            else
            {
                VersionViewModel.SelectedInstallationSet = installClientCore_.GetLatestAvailableInstallSet(product).ID;
                DownloadHandler_(true);
            }
        }

        private enum UIPages
        {
            Connection,
            Version,
            Download,
        }
        private void SetUIPage_(UIPages page)
        {
            uiPage_ = page;
            // All three visibility properties are raised because a page change hides one page and
            // shows another.
            RaisePropertyChanged("ConnectionWindowVisibility", "VersionWindowVisibility", "DownloadWindowVisibility");
        }

        private void ConnectionHandler_(bool success)
        {
            if (success)
            {                
                SetUIPage_(UIPages.Version);
            }
            else
            {
                // A failed connection ends the application.
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// install true downloads to the temp folder and installs afterwards; false asks where to
        /// save and only downloads.
        /// </summary>
        private void DownloadHandler_(bool install)
        {
            install_ = install;
            try
            {
                //get propduct data
                var selectedInstallationSet = installClientCore_.GetInstallationSet(VersionViewModel.SelectedInstallationSet);
               
                //specify the filename to save if we are downloading the open a dialog box for user to select save path if we are manually downloading
                if (!install_)
                {
                    var saveFileDialog = new SaveFileDialog
                        {
                            ValidateNames = true,
                            Title = "Save JALLERA Installer",
                            FileName = string.Format("{0}-{1}", selectedInstallationSet.Product, selectedInstallationSet.Version) + ".msi",
                            Filter = "Windows Installer|*.msi"
                        };
                    if (saveFileDialog.ShowDialog() == true)
                    {
                        filename_ = saveFileDialog.FileName;
                    }
                    else
                    {
                        return;     // User has cancelled the operation
                    }
                }
                else        // if we are not manually downloading, save file to temp directory with a .msi extension
                {
                    var appVersion = Assembly.GetExecutingAssembly().GetName().Version;
                    var installedVersion = installClientCore_.GetInstalledVersion(selectedInstallationSet.Product);
                    // Before an install, the server is sent the updater version, the installed
                    // version and the target version, tagged with the client id.
                    installClientCore_.LogToServer(
                        string.Format(
                            "[{0}] Updater version: {1}, Installed {2} version: {3}, Manually updating to version {4}",
                            ConnectionViewModel.UpdateServerUser, appVersion,
                            selectedInstallationSet.Product, installedVersion,
                            selectedInstallationSet.Version));

                    // GetTempPath ends with a separator, so the file is the temp folder plus the
                    // set's GUID and ".msi".
                    filename_ = Path.GetTempPath() + VersionViewModel.SelectedInstallationSet + ".msi";
                }

                downgrade_ = selectedInstallationSet.Version <= installClientCore_.GetInstalledVersion(selectedInstallationSet.Product);

                SetUIPage_(UIPages.Download);
                DownloadViewModel.StartDownload(VersionViewModel.SelectedInstallationSet, filename_, useStream_);
            } 
            catch(Exception e)
            {
                ShowExceptionMsgBox_(e);
            }   

        }

        private void DownloadCompleteHandler_(bool success)
        {    
            // Install is skipped after a failed download or a save-only run; shutdown happens in
            // every case, and msiexec keeps running because Install does not wait for it.
            if (success && install_)
            {
                installClientCore_.Install(filename_, interactiveMode_, downgrade_);
            }
            System.Windows.Application.Current.Shutdown();
        }

        private void ShowExceptionMsgBox_(Exception e)
        {
            log_.Error(e);
            ExceptionWindow.Show(e);
        }

        private UIPages uiPage_;
        private bool install_;
        private bool interactiveMode_;
        private bool downgrade_;
        private string filename_;
        private readonly InstallClientCore installClientCore_;

        static readonly Logger log_ = LogManager.GetLogger("InstallClientVm");
        /// <summary>
        /// Defaults to true and stays that way whenever the registry is not read.
        /// </summary>
        private bool useStream_ = true;
    }

}
