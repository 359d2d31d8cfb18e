/*
 * Base for WPF view models, providing property-change notification and lazily created command
 * properties. Each command helper takes the backing field by ref and builds the matching
 * DelegateCommand or DelegateCommandAsync only while that field is null. The created instance is
 * stored back, so later calls return the same command. SetValue stores a new property value and
 * passes the given names to RaisePropertyChanged. RaisePropertyChanged fires PropertyChanged once
 * for each name.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Worms.UI.WPF.Commands;

namespace Worms.UI.WPF.ViewModels {
    public abstract class ViewModelBase : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnWindowClosed() { }

        #region Commands
        // Command helper.
        protected ICommand ICommandHelper(ref ICommand command, Action method) {
            // The ref field keeps the first command built; later calls ignore the method argument
            // and return the stored instance.
            return command = command ?? new DelegateCommand(method, isAutomaticRequeryDisabled:false);
        }


        protected ICommand ICommandHelper(ref ICommand command, Action method, Func<bool> canExecuteMethod) {
            return command = command ?? new DelegateCommand(method, canExecuteMethod);
        }


        protected DelegateCommand DelegateCommandHelper(ref DelegateCommand command, Action method) {
            return command = command ?? new DelegateCommand(method, isAutomaticRequeryDisabled:false);
        }


        protected DelegateCommand DelegateCommandHelper(ref DelegateCommand command, Action method,Func<bool> canExecuteMethod) {
            return command = command ?? new DelegateCommand(method, canExecuteMethod);
        }


        protected DelegateCommand<T> DelegateCommandHelper<T>(ref DelegateCommand<T> command, Action<T> method) {
            return command = command ?? new DelegateCommand<T>(method, isAutomaticRequeryDisabled:false);
        }


        protected DelegateCommand<T> DelegateCommandHelper<T>(ref DelegateCommand<T> command, Action<T> method,Func<T,bool> canExecuteMethod) {
            return command = command ?? new DelegateCommand<T>(method, canExecuteMethod);
        }


        protected ICommand ICommandHelper(ref ICommand command, Func<Task> method) {
            return command = command ?? new DelegateCommandAsync(method, isAutomaticRequeryDisabled:false);
        }


        protected ICommand ICommandHelper(ref ICommand command, Func<Task> method,Func<bool> canExecuteMethod) {
            return command = command ?? new DelegateCommandAsync(method, canExecuteMethod);
        }


        protected DelegateCommandAsync DelegateCommandHelper(ref DelegateCommandAsync command, Func<Task> method) {
            return command = command ?? new DelegateCommandAsync(method, isAutomaticRequeryDisabled:false);
        }


        protected DelegateCommandAsync DelegateCommandHelper(ref DelegateCommandAsync command, Func<Task> method,Func<bool> canExecuteMethod) {
            return command = command ?? new DelegateCommandAsync(method, canExecuteMethod);
        }


        protected DelegateCommandAsync<T> DelegateCommandHelper<T>(ref DelegateCommandAsync<T> command, Func<T,Task> method) {
            return command = command ?? new DelegateCommandAsync<T>(method, isAutomaticRequeryDisabled:false);
        }


        protected DelegateCommandAsync<T> DelegateCommandHelper<T>(ref DelegateCommandAsync<T> command, Func<T,Task> method,Func<T,bool> canExecuteMethod) {
            return command = command ?? new DelegateCommandAsync<T>(method, canExecuteMethod);
        }
        #endregion


        // Set property field, and optionally trigger property changed for specified property.
        protected void SetValue<T>(ref T property, T value, params string[] propertyNames) {
            // A null value is never compared, so assigning null raises the notifications every
            // time, even when the field was already null.
            if((value != null) && value.Equals(property)) return;
            property = value;
            // The names are passed explicitly; with none given, the field changes but no event is
            // raised.
            RaisePropertyChanged(propertyNames); }

        // Trigger property changed.
        public void RaisePropertyChanged(params string[] propertyNames) {
            // The delegate is copied to a local first, so a handler removed between the null check
            // and the calls cannot leave a null to invoke.
            var handler = PropertyChanged;

            if(handler != null) {
                foreach(var propertyName in propertyNames) {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                }
            } }
    }
}
