using System;
using System.Windows.Input;

namespace Worms.UI.WPF.Commands
{
	/// <summary>
	/// Wraps a parameterless Action. The parameter passed through ICommand is ignored.
	/// </summary>
	public class DelegateCommand: DelegateCommandBase, ICommand
	{
		readonly Action executeMethod_;
		readonly Func<bool> canExecuteMethod_;

		public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod) : this(executeMethod, canExecuteMethod, false) {}

		public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod = null, bool isAutomaticRequeryDisabled = false)
		{
			// A null execute method is rejected here, so the null-conditional calls below never
			// skip.
			executeMethod_ = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
			// A null canExecute method means the command is always enabled.
			canExecuteMethod_ = canExecuteMethod;
			isAutomaticRequeryDisabled_ = isAutomaticRequeryDisabled;
		}
		
		// Public methods.
		public bool CanExecute() { return canExecuteMethod_ == null || canExecuteMethod_(); }
		public void Execute() { executeMethod_?.Invoke(); }

		// ICommand members.
		bool System.Windows.Input.ICommand.CanExecute(object parameter) { return CanExecute(); }
		void System.Windows.Input.ICommand.Execute(object parameter) { Execute(); }
	}

	//
	// Summary:
	//     An System.Windows.Input.ICommand whose delegates can be attached for System.Windows.Input.ICommand.Execute(System.Object)
	//     and System.Windows.Input.ICommand.CanExecute(System.Object)
	//
	// Type parameters:
	//   T:
	//     Parameter type.
	public class DelegateCommand<T>: DelegateCommandBase,ICommand
	{
		readonly Action<T> executeMethod_;
		readonly Func<T,bool> canExecuteMethod_;

		public DelegateCommand(Action<T> executeMethod, Func<T,bool> canExecuteMethod) : this(executeMethod, canExecuteMethod, false) {}

		public DelegateCommand(Action<T> executeMethod, Func<T,bool> canExecuteMethod = null, bool isAutomaticRequeryDisabled = false)
		{
			executeMethod_ = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
			canExecuteMethod_ = canExecuteMethod;
			isAutomaticRequeryDisabled_ = isAutomaticRequeryDisabled;
		}
		
		// Public methods.
		public bool CanExecute(T parameter) { return canExecuteMethod_ == null || canExecuteMethod_(parameter); }
		public void Execute(T parameter) { executeMethod_?.Invoke(parameter); }


		// ICommand members.
		bool System.Windows.Input.ICommand.CanExecute(object parameter) {
			// WPF passes null when no CommandParameter is set, and unboxing null to a value-type T
			// would throw. Such a command counts as enabled only when it has no predicate.
			if(parameter == null && typeof(T).IsValueType) return (canExecuteMethod_ == null);
			return CanExecute((T)parameter);
		}

		/// <summary>
		/// Requires a parameter castable to T. A null parameter runs with default(T), so a
		/// value-type command enabled without a parameter does not throw.
		/// </summary>
		void System.Windows.Input.ICommand.Execute(object parameter) { Execute(parameter == null ? default(T) : (T)parameter); }
	}
}
