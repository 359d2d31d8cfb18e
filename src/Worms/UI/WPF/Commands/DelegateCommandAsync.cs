/*
 * Asynchronous WPF commands that run a task-returning delegate, one without a parameter and one
 * typed by T. Each checks an optional predicate before running; a missing predicate leaves the
 * command always enabled. The typed CanExecute and Execute methods return or await directly. The
 * ICommand members adapt them to WPF's object-based, void-returning interface.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Worms.UI.WPF.Commands
{
    public class DelegateCommandAsync: DelegateCommandBase, ICommand
    {
        readonly Func<Task> executeMethod_;
        readonly Func<bool> canExecuteMethod_;

        public DelegateCommandAsync(Func<Task> executeMethod, Func<bool> canExecuteMethod = null, bool isAutomaticRequeryDisabled = false)
        {
            executeMethod_ = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            canExecuteMethod_ = canExecuteMethod;
            this.isAutomaticRequeryDisabled_ = isAutomaticRequeryDisabled;
        }

        // Public methods.
        public bool CanExecute() { return canExecuteMethod_ == null || canExecuteMethod_(); }

        public async Task Execute() { if(executeMethod_ != null) await executeMethod_(); }

        // ICommand members.
        bool System.Windows.Input.ICommand.CanExecute(object parameter) { return CanExecute(); }
        /// <summary>
        /// ICommand.Execute must return void, so the task is awaited in an async void method; an
        /// exception from the delegate is raised on the caller's synchronization context instead of
        /// being returned in a task.
        /// </summary>
        async void System.Windows.Input.ICommand.Execute(object parameter) { await Execute(); }
    }

    public class DelegateCommandAsync<T>: DelegateCommandBase, ICommand
    {
        readonly Func<T,Task> executeMethod_;
        readonly Func<T,bool> canExecuteMethod_;

        public DelegateCommandAsync(Func<T,Task> executeMethod, Func<T,bool> canExecuteMethod = null,
            bool isAutomaticRequeryDisabled = false) {
            executeMethod_ = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            canExecuteMethod_ = canExecuteMethod;
            this.isAutomaticRequeryDisabled_ = isAutomaticRequeryDisabled;
        }

        // Public methods.
        public bool CanExecute(T parameter) { return canExecuteMethod_ == null || canExecuteMethod_(parameter); }

        public async Task Execute(T parameter) { if(executeMethod_ != null) await executeMethod_(parameter); }

        // ICommand members.
        bool ICommand.CanExecute(object parameter) {
            // A null object cannot be cast to a value-type T, so this case is settled without
            // calling the predicate: it is enabled only when no predicate was given.
            if(parameter == null && typeof(T).IsValueType) return (canExecuteMethod_ == null);
            return CanExecute((T)parameter);
        }

        /// <summary>
        /// A null parameter becomes default(T), for example 0 for an int command, instead of
        /// failing the cast.
        /// </summary>
        async void ICommand.Execute(object parameter) => await Execute(parameter == null ? default(T) : (T)parameter);
    }
}
