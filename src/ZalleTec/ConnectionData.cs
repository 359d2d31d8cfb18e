/*
 * Holds the update-server and proxy settings and moves them between two stores: the application's
 * config file and a per-user registry key. The parameterless constructor reads each value from the
 * file first and falls back to the registry when the file value is blank, while the other
 * constructor takes values as given. Save writes the same values to both stores, file first and
 * then registry, each in its own try block so a failure in one still lets the other run. Proxy
 * URL, user and password are read only in manual mode and are written as empty strings in any
 * other mode.
 */
using System;
using System.Security;
using System.Configuration;
using NLog;
using Microsoft.Win32;

using Worms.Tools.ExtensionMethods;
using Worms.Tools.Security;

namespace ZalleTec
{
    public class ConnectionData
    {
        internal ConnectionData()
        {
            // The server URL is resolved in three steps (file, then registry, then the built-in
            // default), so it is not blank after this constructor.
            ServerUrl = fileConfig_.GetValue("ServerURL");
            if (ServerUrl.IsNullOrWhiteSpace())
            {
                ServerUrl = registryConfig_.GetValue("ServerURL");
                if(ServerUrl.IsNullOrWhiteSpace()) {
                    ServerUrl = "http://services.updates.example/UpdaterService";
                }
            }

            // Client id and license key have no default and can stay empty;
            // IsConnectionInformationMissing reports that case.
            ClientId = fileConfig_.GetValue("ClientId");
            if (ClientId.IsNullOrWhiteSpace())
            {
                ClientId = registryConfig_.GetValue("ClientId");
            }

            LicenseKey = fileConfig_.GetValue("LicenseKey");
            if (LicenseKey.IsNullOrWhiteSpace())
            {
                LicenseKey = registryConfig_.GetValue("LicenseKey");
            }
            
            // The file decides the proxy mode only when its value parses as an integer; a missing
            // entry comes back as "" and fails the parse, which sends the whole proxy lookup to
            // the registry, so mode and proxy fields always come from the same store.
            if (int.TryParse(fileConfig_.GetValue("ProxyMode"), out int result))
            {
                ProxyMode = (ProxyModeEnum)result;
                if (ProxyMode == ProxyModeEnum.ProxyManual)
                {
                    ProxyUrl = fileConfig_.GetValue("ProxyUrl");
                    ProxyUser = fileConfig_.GetValue("ProxyUser");
                    // The stored password is kept encrypted and is decrypted into a SecureString
                    // here; Save_ encrypts it again with the matching EncryptString call.
                    ProxyPass = ProtectString.DecryptString(fileConfig_.GetValue("ProxyPassword"));
                }
            }
            else
            {
                var proxyModeStr = registryConfig_.GetValue("ProxyMode");
                // If the registry also has no usable number, ProxyDefault is used.
                if( proxyModeStr.IsNullOrEmpty() || !int.TryParse(proxyModeStr, out result) )
                {
                    result = (int)ProxyModeEnum.ProxyDefault;
                }
                ProxyMode = (ProxyModeEnum)result;
                if (ProxyMode == ProxyModeEnum.ProxyManual)
                {
                    ProxyUrl = registryConfig_.GetValue("ProxyUrl");
                    ProxyUser = registryConfig_.GetValue("ProxyUser");
                    ProxyPass = ProtectString.DecryptString(registryConfig_.GetValue("ProxyPassword"));
                }
            }
        }

        /// <summary>
        /// Takes the values exactly as passed, with no fallback or default, so any of them may be
        /// null or blank.
        /// </summary>
        internal ConnectionData(string server, string clientId, string licenseKey, ProxyModeEnum proxyMode, string proxyServerUrl, string proxyUser, SecureString proxyPassword )
        {
            ServerUrl = server;
            ClientId = clientId;
            LicenseKey = licenseKey;
            ProxyMode = proxyMode;
            ProxyUser = proxyUser;
            ProxyPass = proxyPassword;
            ProxyUrl = proxyServerUrl;
        }

        internal string ServerUrl { get; }
        internal string ClientId { get; }
        internal string LicenseKey { get; }
        internal ProxyModeEnum ProxyMode { get; }
        internal string ProxyUrl { get; }
        internal string ProxyUser { get; }
        internal SecureString ProxyPass { get; }

        /// <summary>
        /// True when any of the three values needed to reach the server is null, empty or
        /// whitespace; proxy settings are not checked.
        /// </summary>
        internal bool IsConnectionInformationMissing
        {
            get { return ServerUrl.IsNullOrWhiteSpace() || ClientId.IsNullOrWhiteSpace() || LicenseKey.IsNullOrWhiteSpace(); }
        }

        internal void Save()
        {
            // The file store keeps edits in memory until fileConfig_.Save() writes them, while
            // registry writes take effect inside SetValue, so the registry line needs no second
            // call.
            try { Save_(fileConfig_); fileConfig_.Save(); } catch (Exception e) { logger_.Error(e); }
            try { Save_(registryConfig_);                            } catch (Exception e) { logger_.Error(e); }
        }

        private void Save_( IConfigSource config )
        {
            config.SetValue("ServerURL", ServerUrl);
            config.SetValue("ClientId", ClientId);
            config.SetValue("LicenseKey", LicenseKey);
            // The mode is stored as its integer value, the form both read paths parse back.
            config.SetValue("ProxyMode",     (int)ProxyMode);
            if (ProxyMode == ProxyModeEnum.ProxyManual)
            {
                config.SetValue("ProxyUrl", ProxyUrl);
                config.SetValue("ProxyUser", ProxyUser);
                config.SetValue("ProxyPassword", ProtectString.EncryptString(ProxyPass));
            }
            else
            {
                // In non-manual modes the proxy fields are cleared in the store rather than left
                // holding earlier values.
                config.SetValue("ProxyUrl", "");
                config.SetValue("ProxyUser", "");
                config.SetValue("ProxyPassword", "");
            }
        }

        /// <summary>
        /// Common key/value contract for both stores: values go in as objects and come back as
        /// strings, with "" for a missing key.
        /// </summary>
        interface IConfigSource
        {
            string GetValue(string key);
            void SetValue(string key, object value);
        }

        class FileConfigSource : IConfigSource
        {
            /// <summary>
            /// Opens the executable's configuration once per instance; SetValue edits this object
            /// and Save writes it to disk.
            /// </summary>
            private readonly Configuration configuration_ = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            public string GetValue(string key)
            {
                // Reads go through ConfigurationManager.AppSettings, not through configuration_; a
                // missing key yields an empty string.
                return ConfigurationManager.AppSettings[key] ?? "";
            }
            public void SetValue(string key, object value)
            {
                if (value == null)
                {
                    value = "";
                }

                // Adds the key when it is absent and overwrites it otherwise; a null value is
                // stored as an empty string.
                if (configuration_.AppSettings.Settings[key] == null)
                {
                    configuration_.AppSettings.Settings.Add(key, value.ToString());
                }
                else
                {
                    configuration_.AppSettings.Settings[key].Value = value.ToString();
                }
            }
            public void Save()
            {
                configuration_.Save();
            }
        }
        class RegistryConfigSource : IConfigSource
        {
            const string UpdaterRegistryKey = "Software\\JALLERA\\Updater";
            readonly RegistryKey registryKey_;

            internal RegistryConfigSource()
            {
                // CreateSubKey opens the key under the current user, creating it if needed; if
                // that throws, the error is logged and registryKey_ stays null, so every later
                // GetValue returns "" and every SetValue does nothing.
                try { registryKey_ = Registry.CurrentUser.CreateSubKey(UpdaterRegistryKey); } catch ( Exception e ) { logger_.Error(e); }
            }

            public string GetValue(string key)
            {
                return registryKey_?.GetValue(key)?.ToString() ?? "";
            }
            public void SetValue(string key, object value)
            {
                if (value == null)
                {
                    value = "";
                }

                // Write errors are logged here and not rethrown, so ConnectionData.Save never sees
                // them.
                try { registryKey_?.SetValue(key, value); } catch( Exception e ) { logger_.Error(e); }
            }

            readonly Logger logger_ = LogManager.GetCurrentClassLogger();
        }

        readonly Logger logger_ = LogManager.GetCurrentClassLogger();
        readonly FileConfigSource fileConfig_ = new FileConfigSource();
        readonly RegistryConfigSource registryConfig_ = new RegistryConfigSource();

    }
}
