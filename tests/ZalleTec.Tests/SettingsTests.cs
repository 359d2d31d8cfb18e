/*
 * Tests how ConnectionData and ConnectionViewModel save connection settings to the test host's
 * appSettings file and to the HKCU updater key, and how they read them back. Each test writes
 * through Save or straight into the registry, then Reload acts as a fresh start. The asserts check
 * both the values read and the raw stored text, so a plain proxy password would be caught in
 * either store. Values absent from the file fall back to the registry, and then to built-in
 * defaults.
 */
using System.Configuration;
using System.IO;
using Microsoft.Win32;
using Worms.Tools.Security;
using Xunit;

namespace ZalleTec.Tests
{
    public class SettingsTests : TestRegistry
    {
        /// <summary>
        /// ConfigurationManager caches the section. Without RefreshSection, the new ConnectionData
        /// would still see the values from before Save.
        /// </summary>
        static ConnectionData Reload()
        {
            // A new run of the program reads the config file afresh.
            ConfigurationManager.RefreshSection("appSettings");
            return new ConnectionData();
        }

        /// <summary>
        /// Reads the file as raw text, so asserts see exactly what was written, including whether
        /// the password is stored encrypted.
        /// </summary>
        static string ConfigText()
        {
            return File.ReadAllText(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath);
        }

        [Fact]
        public void SavedSettingsComeBackWithTheProxyPasswordProtected()
        {
            // The server URL has spaces at both ends, and the value read back is expected trimmed.
            var vm = new ConnectionViewModel(new InstallClientCore(), new ConnectionData())
            {
                UpdateServerUrl = " http://localhost/UpdaterService ",
                UpdateServerUser = "client-1",
                UpdateServerPassword = "licence-1",
                ProxyMode = ProxyModeEnum.ProxyManual,
                ProxyServerUrl = "http://localhost:3128",
                ProxyUser = "proxy-user",
                ProxyPassword = Secure("Proxy-Secret-42"),
            };
            vm.Save();

            var data = Reload();
            Assert.Equal("http://localhost/UpdaterService", data.ServerUrl);
            Assert.Equal("client-1", data.ClientId);
            Assert.Equal("licence-1", data.LicenseKey);
            Assert.Equal(ProxyModeEnum.ProxyManual, data.ProxyMode);
            Assert.Equal("http://localhost:3128", data.ProxyUrl);
            Assert.Equal("proxy-user", data.ProxyUser);
            Assert.True(CompareSecureString.IsEqual(Secure("Proxy-Secret-42"), data.ProxyPass));
            // Server, client and licence are all set here, so nothing counts as missing.
            Assert.False(data.IsConnectionInformationMissing);

            // Both stores get the settings. The client id is a plain entry in the file and in the
            // registry, while the proxy password is a non-empty string in the registry that holds
            // the secret in neither store.
            Assert.Contains("<add key=\"ClientId\" value=\"client-1\" />", ConfigText());
            Assert.DoesNotContain("Proxy-Secret-42", ConfigText());
            using (var key = Registry.CurrentUser.OpenSubKey(UpdaterKey))
            {
                Assert.Equal("client-1", key.GetValue("ClientId"));
                Assert.NotEqual("", key.GetValue("ProxyPassword"));
                Assert.DoesNotContain("Proxy-Secret-42", (string)key.GetValue("ProxyPassword"));
            }
        }

        [Fact]
        public void LeavingManualModeBlanksTheStoredProxyEntries()
        {
            // The second save, in None mode, must blank the proxy URL, user and password even
            // though they are passed in. They then read back as null and are stored as empty
            // strings.
            new ConnectionData("http://localhost/s", "c", "k", ProxyModeEnum.ProxyManual, "http://localhost:3128", "u", Secure("p")).Save();
            new ConnectionData("http://localhost/s", "c", "k", ProxyModeEnum.ProxyNone, "http://localhost:3128", "u", Secure("p")).Save();

            var data = Reload();
            Assert.Equal(ProxyModeEnum.ProxyNone, data.ProxyMode);
            Assert.Null(data.ProxyUrl);
            Assert.Null(data.ProxyPass);
            Assert.Contains("<add key=\"ProxyPassword\" value=\"\" />", ConfigText());
            using (var key = Registry.CurrentUser.OpenSubKey(UpdaterKey))
            {
                Assert.Equal("", key.GetValue("ProxyUrl"));
                Assert.Equal("", key.GetValue("ProxyUser"));
                Assert.Equal("", key.GetValue("ProxyPassword"));
            }
        }

        [Fact]
        public void MissingFileValuesComeFromTheRegistry()
        {
            // Registry values are strings here, and ProxyMode "2" maps to ProxyManual by its int
            // position. The password uses the same encrypted form that Save writes.
            SetRegistry(UpdaterKey, "ServerURL", "http://localhost/FromRegistry");
            SetRegistry(UpdaterKey, "ClientId", "registry-client");
            SetRegistry(UpdaterKey, "ProxyMode", "2");
            SetRegistry(UpdaterKey, "ProxyUrl", "http://localhost:8080");
            SetRegistry(UpdaterKey, "ProxyPassword", ProtectString.EncryptString(Secure("reg-pass")));

            var data = Reload();
            Assert.Equal("http://localhost/FromRegistry", data.ServerUrl);
            Assert.Equal("registry-client", data.ClientId);
            Assert.Equal(ProxyModeEnum.ProxyManual, data.ProxyMode);
            Assert.Equal("http://localhost:8080", data.ProxyUrl);
            Assert.True(CompareSecureString.IsEqual(Secure("reg-pass"), data.ProxyPass));
            // No licence key is in either store, so the data still counts as missing.
            Assert.True(data.IsConnectionInformationMissing);
        }

        [Fact]
        public void WithoutSettingsTheDefaultServerAndProxyModeApply()
        {
            var data = Reload();
            // With both stores cleared, the server URL falls back to a fixed default and the proxy
            // mode to ProxyDefault.
            Assert.Equal("http://services.updates.example/UpdaterService", data.ServerUrl);
            Assert.Equal(ProxyModeEnum.ProxyDefault, data.ProxyMode);
            Assert.True(data.IsConnectionInformationMissing);
        }
    }
}
