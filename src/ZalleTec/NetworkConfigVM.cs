/*
 * Edit model for the proxy dialog: it starts from a ConnectionData, exposes the proxy mode as
 * three bindable flags plus URL, user and password, and raises Close through OkCommand. ProxyMode
 * turns the flags back into one value, and OK is enabled only while the edited values differ from
 * the ones it started with. The starting ConnectionData is kept unchanged as the reference for
 * that comparison.
 */
using System;
using System.Security;
using System.Windows.Input;

using Worms.UI.WPF.Commands;
using Worms.UI.WPF.ViewModels;

using Worms.Tools.ExtensionMethods;
using Worms.Tools.Security;

namespace ZalleTec
{
    public class NetworkConfigVm : ViewModelBase
    {
        public NetworkConfigVm(ConnectionData connectionData)
        {
            connectionData_ = connectionData;

            ProxyModeNone = connectionData.ProxyMode == ProxyModeEnum.ProxyNone;
            ProxyModeDefault = connectionData.ProxyMode == ProxyModeEnum.ProxyDefault;
            ProxyModeManual = connectionData.ProxyMode == ProxyModeEnum.ProxyManual;

            ProxyUrl = connectionData.ProxyUrl;
            ProxyUser = connectionData.ProxyUser;
            ProxyPassword = connectionData.ProxyPass;

            // OK only raises Close; NetworkConfigWindow handles it by closing with a true
            // DialogResult.
            OkCommand = new DelegateCommand(() => Close?.Invoke(), CanClose_);
        }

        public event Action Close;

        public ICommand OkCommand { get; }

        /// <summary>
        /// The flags are checked in order None, then Default; anything else, including all three
        /// being false, yields ProxyManual, so proxyModeManual_ itself is not consulted.
        /// </summary>
        public ProxyModeEnum ProxyMode => (proxyModeNone_) ? ProxyModeEnum.ProxyNone : ((proxyModeDefault_) ? ProxyModeEnum.ProxyDefault : ProxyModeEnum.ProxyManual);

        public string ProxyUrl
        {
            get { return proxyUrl_; }
            set { SetValue(ref proxyUrl_, value, nameof(ProxyUrl)); }
        }
        public string ProxyUser
        {
            get { return proxyUser_; }
            set { SetValue(ref proxyUser_, value, nameof(ProxyUser)); }
        }
        public SecureString ProxyPassword
        {
            get { return proxyPassword_; }
            set { SetValue(ref proxyPassword_, value, nameof(ProxyPassword)); }
        }

        public bool ProxyModeNone
        {
            get { return proxyModeNone_; }
            set { SetValue(ref proxyModeNone_, value, nameof(ProxyModeNone)); }
        }
        public bool ProxyModeDefault
        {
            get { return proxyModeDefault_; }
            set { SetValue(ref proxyModeDefault_, value, nameof(ProxyModeDefault)); }
        }
        public bool ProxyModeManual
        {
            get { return proxyModeManual_; }
            set { SetValue(ref proxyModeManual_, value, nameof(ProxyModeManual)); }
        }

        private bool CanClose_()
        {
            // Any mode change enables OK; in manual mode a differing user or URL as IsNotEqualToCS
            // reports it, or a different password, also enables it; in other modes field edits
            // alone do not.
            if (ProxyMode != connectionData_.ProxyMode)
            {
                return true;
            }

            if (ProxyMode == ProxyModeEnum.ProxyManual)
            {
                return
                    ( ProxyUser.IsNotEqualToCS(connectionData_.ProxyUser) ) ||
                    ( ProxyUrl.IsNotEqualToCS(connectionData_.ProxyUrl)) ||
                    (!CompareSecureString.IsEqual(ProxyPassword, connectionData_.ProxyPass));
            }

            return false;
        }

        readonly ConnectionData connectionData_;

        bool proxyModeNone_;
        bool proxyModeDefault_;
        bool proxyModeManual_;

        string proxyUrl_;
        string proxyUser_;
        SecureString proxyPassword_;

    }
}
