/*
 * Tests the shared helpers: the sync and async delegate commands, ViewModelBase.SetValue
 * notifications, the null-tolerant string extensions, and NLogController's level switching. The
 * commands are called through ICommand to reach the object-parameter CanExecute and Execute paths.
 * The NLog test writes a real log file in a fresh temp directory and flushes before reading it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using NLog;
using Worms.Tools.ExtensionMethods;
using Worms.Tools.Logging;
using Worms.UI.WPF.Commands;
using Worms.UI.WPF.ViewModels;
using Xunit;

namespace ZalleTec.Tests
{
    public class WormsTests
    {
        [Fact]
        public void CommandsAreEnabledWithoutPredicateAndFollowIt()
        {
            var ran = 0;
            // Without a predicate a command is enabled, and the parameterless form ignores the
            // parameter passed to Execute.
            ICommand always = new DelegateCommand(() => ran++);
            Assert.True(always.CanExecute(null));
            always.Execute("ignored");
            Assert.Equal(1, ran);

            var enabled = false;
            // The predicate is read again on each CanExecute call, so flipping enabled changes the
            // answer.
            ICommand guarded = new DelegateCommand(() => ran++, () => enabled);
            Assert.False(guarded.CanExecute(null));
            enabled = true;
            Assert.True(guarded.CanExecute(null));

            // ran is 1 before this, and "abc" adds 3, giving 4.
            ICommand typed = new DelegateCommand<string>(s => ran += s.Length, s => s == "abc");
            Assert.True(typed.CanExecute("abc"));
            Assert.False(typed.CanExecute("x"));
            typed.Execute("abc");
            Assert.Equal(4, ran);
        }

        [Fact]
        public void NullValueTypeParameterIsEnabledOnlyWithoutPredicate()
        {
            // Null can't become an int. With no predicate the command is still enabled, but with
            // one CanExecute(null) is false even though the predicate returns true.
            Assert.True(((ICommand)new DelegateCommand<int>(_ => { })).CanExecute(null));
            Assert.False(((ICommand)new DelegateCommand<int>(_ => { }, _ => true)).CanExecute(null));
            Assert.True(((ICommand)new DelegateCommandAsync<int>(_ => Task.CompletedTask)).CanExecute(null));
            Assert.False(((ICommand)new DelegateCommandAsync<int>(_ => Task.CompletedTask, _ => true)).CanExecute(null));
        }

        [Fact]
        public async Task AsyncCommandAwaitsItsTask()
        {
            var gate = new TaskCompletionSource<bool>();
            var done = false;
            // The predicate reads done, which turns true only after the gate is released.
            var command = new DelegateCommandAsync(async () => { await gate.Task; done = true; }, () => !done);
            // Execute returns the running task, which stays incomplete while the lambda waits on
            // the gate.
            var running = command.Execute();
            Assert.False(running.IsCompleted);
            gate.SetResult(true);
            await running;
            Assert.True(done);
            Assert.False(command.CanExecute());

            // Task.Yield makes the lambda finish asynchronously, so done is right only if the
            // awaited task covers the whole lambda.
            var typed = new DelegateCommandAsync<int>(async n => { await Task.Yield(); done = n == 2; });
            await typed.Execute(2);
            Assert.True(done);
        }

        class Vm : ViewModelBase
        {
            /// <summary>
            /// A field, not a property, so SetValue can take it by ref.
            /// </summary>
            public string Text;
            public void Set(string value, params string[] names) { SetValue(ref Text, value, names); }
        }

        [Fact]
        public void SetValueRaisesOnlyOnChangeAndAlwaysForNull()
        {
            var vm = new Vm();
            var raised = new List<string>();
            vm.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            // A change raises every listed name in order, while setting the same value again
            // raises nothing.
            vm.Set("a", "Text", "Derived");
            vm.Set("a", "Text");
            Assert.Equal(new[] { "Text", "Derived" }, raised);

            // Null raises on every set, even when the field already holds null.
            vm.Set(null, "Text");
            vm.Set(null, "Text");
            Assert.Equal(new[] { "Text", "Derived", "Text", "Text" }, raised);
            Assert.Null(vm.Text);
        }

        [Fact]
        public void StringRulesHandleCaseAndNull()
        {
            // Case is ignored by IsInCI, and a null receiver matches no entry. IsNotEqualToCS
            // treats two nulls as equal.
            Assert.True("/HELP".IsInCI("/?", "/help"));
            Assert.False(((string)null).IsInCI("/?", "/help"));
            Assert.True("Proxy".IsNotEqualToCS("proxy"));
            Assert.False(((string)null).IsNotEqualToCS(null));
        }

        [Fact]
        public void FileTargetWritesFromTheConfiguredLevelUp()
        {
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // LogLevel is set after the target, so the setter also moves the rule that AddTarget
            // created. Debug written at Info is dropped, while after switching to Debug the same
            // logger writes debug.
            NLogController.ConfigureFileTarget("WormsTests", directory, null);
            NLogController.LogLevel = LogLevel.Info;
            var logger = LogManager.GetLogger("WormsTests");
            logger.Debug("first debug");
            logger.Info("first info");
            NLogController.LogLevel = LogLevel.Debug;
            logger.Debug("second debug");
            // Flush makes the file target write before the file is read.
            LogManager.Flush();

            var text = File.ReadAllText(Path.Combine(directory, "WormsTests.log"));
            Directory.Delete(directory, true);
            Assert.DoesNotContain("first debug", text);
            Assert.Contains("first info", text);
            Assert.Contains("second debug", text);
        }
    }
}
