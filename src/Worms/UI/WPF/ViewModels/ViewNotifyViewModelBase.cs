namespace Worms.UI.WPF.ViewModels
{
    /// <summary>
    /// Adds hooks for the view's lifecycle. The defaults do nothing, so overriding them is
    /// optional.
    /// </summary>
    public abstract class ViewNotifyViewModelBase : ViewModelBase
    {
        public virtual void ViewInitialized() { }

        // Notifies ViewModel when view is closing - so that it can cleanup any non-Disposable references, etc.
        public virtual void ViewClosing() { }
    }
}
