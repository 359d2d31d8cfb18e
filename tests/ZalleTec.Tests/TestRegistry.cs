using System;
using System.Configuration;
using System.Net;
using System.Security;
using Microsoft.Win32;
using Xunit;

// The tests share the test host's config file and the HKCU registry, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalleTec.Tests
{
    /// <summary>
    /// Clears the settings that the tests write, in the config file and under
    /// HKCU\Software\JALLERA, before and after each test.
    /// </summary>
    public abstract class TestRegistry : IDisposable
    {
        protected const string UpdaterKey = @"Software\JALLERA\Updater";
        protected const string Product = "ZalleTecTestProduct";
        static readonly string[] Names = { "ServerURL", "ClientId", "LicenseKey", "ProxyMode", "ProxyUrl", "ProxyUser", "ProxyPassword", "LogEnable" };

        protected TestRegistry() { Clear(); }
        public void Dispose() { Clear(); }

        static void Clear()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            using (var key = Registry.CurrentUser.CreateSubKey(UpdaterKey))
                foreach (var name in Names)
                {
                    config.AppSettings.Settings.Remove(name);
                    key.DeleteValue(name, false);
                }
            config.Save(ConfigurationSaveMode.Full);
            ConfigurationManager.RefreshSection("appSettings");
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\JALLERA\" + Product, false);
        }

        protected static void SetRegistry(string key, string name, object value)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue(name, value);
        }

        protected static SecureString Secure(string value) { return new NetworkCredential("", value).SecurePassword; }
    }
}
