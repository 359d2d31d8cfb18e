using System;
using System.Windows.Input;

namespace Worms.UI.WPF.Commands
{
    /// <summary>
    /// Shared CanExecuteChanged plumbing of the delegate commands. Unless automatic requery is
    /// disabled, handlers also ride on CommandManager.RequerySuggested, so WPF re-evaluates the
    /// command whenever it suggests a requery.
    /// </summary>
    public abstract class DelegateCommandBase
    {
        protected bool isAutomaticRequeryDisabled_;

        public event EventHandler CanExecuteChanged
        {
            add
            {
                if (!isAutomaticRequeryDisabled_) CommandManager.RequerySuggested += value;
                canExecuteChanged_ += value;
            }
            remove
            {
                if (!isAutomaticRequeryDisabled_) CommandManager.RequerySuggested -= value;
                canExecuteChanged_ -= value;
            }
        }

        public void RaiseCanExecuteChanged() { canExecuteChanged_?.Invoke(this, EventArgs.Empty); }

        EventHandler canExecuteChanged_;
    }
}
