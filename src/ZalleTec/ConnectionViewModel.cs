/*
 * Backs the connection screen: it copies a ConnectionData into editable properties, and each
 * command builds a fresh ConnectionData from the current property values before using it. Connect
 * asks InstallClientCore to reach the host, logs the client id and version to the server, and
 * raises ConnectionEvent only if the host was reached; Network opens a dialog whose result
 * replaces the proxy properties; Save writes the current values to the config file and the
 * registry. The string setters trim, so surrounding whitespace is dropped before values reach
 * ConnectionData.
 */
using System;
using System.Security;
using NLog;
using System.Windows;
using System.Windows.Input;
using System.Reflection;
using Microsoft.Win32;

using Worms.UI.WPF.Commands;

using Worms.Tools.ExtensionMethods;

namespace ZalleTec
{
    public class ConnectionViewModel
    {
        /// <summary>
        /// Receives true when connected with at least one installation set available, false when
        /// none are available.
        /// </summary>
        public delegate void ConnectionHandler(bool success);

        public ConnectionViewModel(InstallClientCore installClientCore, ConnectionData connectionData)
        {
            installClientCore_ = installClientCore;

            UpdateServerUrl = connectionData.ServerUrl;
            UpdateServerUser = connectionData.ClientId;
            UpdateServerPassword = connectionData.LicenseKey;

            ProxyMode = connectionData.ProxyMode;
            ProxyPassword = connectionData.ProxyPass;
            ProxyUser = connectionData.ProxyUser;
            ProxyServerUrl = connectionData.ProxyUrl;

            ConnectCommand = new DelegateCommand(OnConnect_, CanConnect_);
            NetworkCommand = new DelegateCommand(OnNetwork_);
            TroubleshootCommand = new DelegateCommand(OnTroubleshoot_);
        }

        public string UpdateServerUrl { 
            get { return updateServerUrl_; }
            // Trimming applies to values from ConnectionData and from the UI alike; null stays
            // null.
            set { updateServerUrl_ = value?.Trim(); }
        }
        private string updateServerUrl_;

        public string UpdateServerUser { 
            get { return updateServerUser_; }
            set { updateServerUser_ = value?.Trim(); }
        }
        private string updateServerUser_;

        public string UpdateServerPassword { 
            get { return updateServerPassword_; }
            set { updateServerPassword_ = value?.Trim(); }
        }
        private string updateServerPassword_;

        public string ProxyServerUrl { 
            get { return proxyServerUrl_; }
            set { proxyServerUrl_ = value?.Trim(); }
        }
        private string proxyServerUrl_ ;

        public string ProxyUser { 
            get { return proxyUser_; }
            set { proxyUser_ = value?.Trim(); }
        }
        private string proxyUser_ ;

        public SecureString ProxyPassword { get; set; }
        public ProxyModeEnum ProxyMode { get; set; }

        public event ConnectionHandler ConnectionEvent;

        public ICommand ConnectCommand { get; }
        public ICommand NetworkCommand { get; }
        public ICommand TroubleshootCommand { get; }

        public void Save()
        {
            var connectionData = BuildConnectionData_();
            connectionData.Save();
        }

        private void OnConnect_()
        {
            try
            {
                var connectionData = BuildConnectionData_();
                var success = installClientCore_.ConnectToHost(connectionData) ;
                if (!success)
                {
                    // A failed ConnectToHost ends here without raising ConnectionEvent.
                    return;
                }

                // Registry value names are not case-sensitive, so "ClientID" finds the "ClientId"
                // value that ConnectionData writes; "<not set>" is used only when the key itself
                // is missing, and a missing value gives null.
                var regKey = Registry.CurrentUser.OpenSubKey("Software\\JALLERA\\Updater", false);
                var clID = regKey != null ? (string)(regKey.GetValue("ClientID")) : "<not set>";
                regKey?.Close();
                var ver = Assembly.GetExecutingAssembly().GetName().Version;
                installClientCore_.LogToServer($"[{clID}] Updater version: {ver}, Running in interactive mode" );

                success = true;
                // A connection with no installation sets counts as a failure: it disconnects,
                // tells the user and reports false.
                if (installClientCore_.InstallationSets.Count == 0)
                {
                    installClientCore_.Disconnect() ;
                    MessageBox.Show("There are no available installation sets.");
                    success = false;
                }

                ConnectionEvent?.Invoke(success);
            }
            catch (Exception e)
            {
                // Any exception, including one from ConnectToHost, is logged and shown in a
                // dialog, and ConnectionEvent is not raised.
                logger_.Error(e);
                ExceptionWindow.Show(e);
            }
        }

        private void OnNetwork_()
        {
            var connectionData = BuildConnectionData_();
            var networkConfigWindow = new NetworkConfigWindow(connectionData)
            {
                Owner = Application.Current?.MainWindow
            };
            var result = networkConfigWindow.ShowDialog();
            // A cancelled or closed dialog gives a null or false result and leaves the properties
            // unchanged.
            if (!result.HasValue || !result.Value)
            {
                return;
            }

            var networkConfig = networkConfigWindow.GetConfig();
            ProxyMode = networkConfig.ProxyMode;
            ProxyServerUrl = networkConfig.ProxyUrl;
            ProxyUser = networkConfig.ProxyUser;
            ProxyPassword = networkConfig.ProxyPassword;
        }

        private void OnTroubleshoot_()
        {
            var window = new TroubleshootWindow( this );
            window.ShowDialog();
        }

        bool CanConnect_()
        {
            // Only URL and client id gate Connect; because the setters trim, whitespace-only input
            // counts as empty, and an empty license key still allows connecting.
            return !UpdateServerUrl.IsNullOrEmpty() && !UpdateServerUser.IsNullOrEmpty();
        }

        ConnectionData BuildConnectionData_()
        { 
            return new ConnectionData(UpdateServerUrl, UpdateServerUser, UpdateServerPassword, ProxyMode, ProxyServerUrl, ProxyUser, ProxyPassword);
        }

        private readonly InstallClientCore installClientCore_;

        static readonly Logger logger_ = LogManager.GetLogger("ConnectionViewModel");
    }
}
