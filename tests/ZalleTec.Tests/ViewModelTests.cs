/*
 * Tests NetworkConfigVm's OK command against the ConnectionData it started from. It also tests
 * VersionViewModel's installed-version text and product list. Each test starts from cleared
 * registry settings.
 */
using System;
using System.Collections.Generic;
using MsiGen.Core;
using Xunit;

namespace ZalleTec.Tests
{
    public class ViewModelTests : TestRegistry
    {
        /// <summary>
        /// Every vm starts with URL localhost:3128, user "User" and password "pw", and the change
        /// checks compare against these.
        /// </summary>
        static NetworkConfigVm Vm(ProxyModeEnum mode)
        {
            return new NetworkConfigVm(new ConnectionData("http://localhost/s", "c", "k", mode, "http://localhost:3128", "User", Secure("pw")));
        }

        [Fact]
        public void OkClosesOnlyAfterARealChange()
        {
            var vm = Vm(ProxyModeEnum.ProxyManual);
            Assert.False(vm.OkCommand.CanExecute(null));

            // URL and user compare case-sensitively, so a change of case alone enables OK. The
            // password compares by content, so a new SecureString of "pw" counts as unchanged and
            // OK turns off again.
            vm.ProxyUrl = "http://LOCALHOST:3128";
            Assert.True(vm.OkCommand.CanExecute(null));
            vm.ProxyUrl = "http://localhost:3128";
            vm.ProxyUser = "user";
            Assert.True(vm.OkCommand.CanExecute(null));
            vm.ProxyUser = "User";
            vm.ProxyPassword = Secure("pw2");
            Assert.True(vm.OkCommand.CanExecute(null));
            vm.ProxyPassword = Secure("pw");
            Assert.False(vm.OkCommand.CanExecute(null));

            // Switching the mode flags from Manual to None changes ProxyMode from the original,
            // and that alone enables OK. Execute then raises Close.
            vm.ProxyModeManual = false;
            vm.ProxyModeNone = true;
            Assert.Equal(ProxyModeEnum.ProxyNone, vm.ProxyMode);
            Assert.True(vm.OkCommand.CanExecute(null));

            var closed = false;
            vm.Close += () => closed = true;
            vm.OkCommand.Execute(null);
            Assert.True(closed);
        }

        [Fact]
        public void ProxyFieldsDoNotCountOutsideManualMode()
        {
            // Outside manual mode the proxy fields are not compared, so changing all three leaves
            // OK disabled.
            var vm = Vm(ProxyModeEnum.ProxyDefault);
            vm.ProxyUrl = "http://localhost:9999";
            vm.ProxyUser = "other";
            vm.ProxyPassword = Secure("other");
            Assert.False(vm.OkCommand.CanExecute(null));
        }

        [Fact]
        public void VersionPageShowsInstalledVersionAndEachProductOnce()
        {
            var core = new InstallClientCore();
            foreach (var version in new[] { "1.0", "2.0" })
                core.InstallationSets.Add(new InstallationSet { ID = Guid.NewGuid(), Product = Product, Version = new Version(version), ProductWithDesc = "Test product" });
            core.InstallationSets.Add(new InstallationSet { ID = Guid.NewGuid(), Product = "Other", Version = new Version(1, 0), ProductWithDesc = "Other product" });
            // The registry value set after construction still shows up, so the text is read when
            // asked. Products lists each product once with its description, in first-seen order,
            // though Product has two sets.
            var vm = new VersionViewModel(core) { SelectedProduct = Product };

            Assert.Equal("Not yet installed.", vm.InstalledVersionText);
            SetRegistry(@"Software\JALLERA\" + Product, "Version", "2.0.1.7");
            Assert.Equal("2.0.1.7", vm.InstalledVersionText);
            Assert.Equal(new[]
            {
                new KeyValuePair<string, string>(Product, "Test product"),
                new KeyValuePair<string, string>("Other", "Other product"),
            }, vm.Products);
        }
    }
}
