/*
 * Proxy settings dialog bound to a NetworkConfigVm: it copies the password box's secure password
 * into the view model on every change, closes with a true result when the view model raises Close,
 * and shows a mask over the empty password box when the loaded settings already hold a password.
 */
using System.Windows;

namespace ZalleTec
{
    public partial class NetworkConfigWindow
    {
        public NetworkConfigWindow( ConnectionData connectionData )
        {
            connectionData_ = connectionData;
            networkConfig_ = new NetworkConfigVm( connectionData );
            networkConfig_.Close += OnClose_;
            DataContext = networkConfig_;
            InitializeComponent();
            // SecurePassword cannot be data-bound, so this handler pushes each change into the
            // view model.
            PassBox.PasswordChanged += (sender, args) =>
            {
                networkConfig_.ProxyPassword = PassBox.SecurePassword;
            };
            // Runs once at construction so the mask is correct before any focus event.
            OnFocusLost_(null, null);
        }

        public NetworkConfigVm GetConfig()
        {
            return networkConfig_;
        }

        private void OnClose_()
        {
            networkConfig_.Close -= OnClose_;
            DialogResult = true;
            Close();
        }

        private void OnFocusLost_(object sender, RoutedEventArgs e)
        {
            // The mask shows only in manual mode while the box is empty and the loaded settings
            // hold a non-empty password, which the box itself does not display.
            var showMask = networkConfig_.ProxyModeManual && (PassBox.SecurePassword.Length == 0) && ( (connectionData_.ProxyPass?.Length ?? 0) > 0 );
            PassMask.Visibility = showMask ? Visibility.Visible : Visibility.Hidden;
        }

        private void OnFocusGained_(object sender, RoutedEventArgs e)
        {
            PassMask.Visibility = Visibility.Hidden;
        }

        readonly NetworkConfigVm networkConfig_;
        readonly ConnectionData connectionData_;
    }
}
