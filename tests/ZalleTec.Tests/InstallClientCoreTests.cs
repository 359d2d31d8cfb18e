/*
 * Tests the install client core against the HKCU registry and an msiexec found through PATH. It
 * covers the installed version read from a product key, picking the newest installation set of a
 * product, refusing to connect without a licence key, and the arguments Install passes to msiexec.
 * Sets are added straight to the core's list, so no server is needed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MsiGen.Core;
using Xunit;

namespace ZalleTec.Tests
{
    public class InstallClientCoreTests : TestRegistry
    {
        readonly InstallClientCore core_ = new InstallClientCore();

        InstallationSet AddSet(string product, string version)
        {
            var set = new InstallationSet { ID = Guid.NewGuid(), Product = product, Version = new Version(version), ProductWithDesc = product + " desc" };
            core_.InstallationSets.Add(set);
            return set;
        }

        [Fact]
        public void InstalledVersionComesFromTheProductsRegistryKey()
        {
            SetRegistry(@"Software\JALLERA\" + Product, "Version", "3.1.4.1");
            Assert.Equal(new Version(3, 1, 4, 1), core_.GetInstalledVersion(Product));
            Assert.Equal(new Version(0, 0, 0, 0), core_.GetInstalledVersion(Product + "Missing"));
            Assert.Equal(new Version(0, 0, 0, 0), core_.GetInstalledVersion(null));
        }

        [Fact]
        public void LatestSetIsTheNewestOfThatProductOnly()
        {
            // Versions compare as numbers, so 1.10 beats 1.9 and 2.0 beats both. OtherProduct's
            // 9.0 must not count for this product.
            AddSet(Product, "1.10.0.0");
            var newest = AddSet(Product, "2.0.0.0");
            AddSet(Product, "1.9.0.0");
            AddSet("OtherProduct", "9.0.0.0");

            Assert.Same(newest, core_.GetLatestAvailableInstallSet(Product));
            Assert.Same(newest, core_.GetInstallationSet(newest.ID));
            Assert.Null(core_.GetLatestAvailableInstallSet("NoSuchProduct"));
        }

        [Fact]
        public void ConnectingWithoutLicenceKeyOpensNothing()
        {
            // A licence key of a single space still counts as missing, so nothing connects.
            var data = new ConnectionData("http://localhost/UpdaterService", "client", " ", ProxyModeEnum.ProxyNone, null, null, null);
            Assert.False(core_.ConnectToHost(data));
            Assert.False(core_.IsConnected);
        }

        /// <summary>
        /// Runs once for the class. It walks up from the output folder to the one holding stubs and
        /// puts stubs first on PATH.
        /// </summary>
        static InstallClientCoreTests()
        {
            // The msiexec stand-in in stubs/ answers in place of Windows Installer.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// The record file is deleted first, so only a new write makes it exist. It is then polled
        /// every 50 ms for up to 20 seconds, and each line read back is one argument.
        /// </summary>
        string[] RunInstall(string file, bool interactive, bool downgrade)
        {
            var record = Path.GetTempFileName();
            File.Delete(record);
            Environment.SetEnvironmentVariable("MSIEXEC_ARGS_FILE", record);

            core_.Install(file, interactive, downgrade);
            var clock = Stopwatch.StartNew();
            while (!File.Exists(record) && clock.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(50);
            var args = File.ReadAllLines(record);
            File.Delete(record);
            return args;
        }

        [Fact]
        public void InstallRunsMsiexecWithTheChosenOptions()
        {
            Assert.Equal(new[] { "/i", "/tmp/Set 1.msi" }, RunInstall("/tmp/Set 1.msi", true, false));

            // With LogEnable at 1, a non-interactive downgrade also gets a log file,
            // REINSTALLMODE=amus and /qb. The logs folder it leaves is removed afterwards.
            SetRegistry(UpdaterKey, "LogEnable", 1);
            Assert.Equal(new[] { "/i", "/tmp/Set 1.msi", "/l*", "logs/Installer.log", "REINSTALLMODE=amus", "/qb" },
                RunInstall("/tmp/Set 1.msi", false, true));
            Directory.Delete("logs");
        }
    }
}
