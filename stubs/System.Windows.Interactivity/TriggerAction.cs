// Stand-in for System.Windows.Interactivity's TriggerAction<T>: only the members that
// src/Infrastructure/Ui/ActionEvent.cs and InvokeMethodAction.cs call. No trigger attaches or
// invokes it here.
namespace System.Windows.Interactivity
{
    public abstract class TriggerAction<T> : DependencyObject where T : DependencyObject
    {
        protected T AssociatedObject { get; }

        protected abstract void Invoke(object parameter);
    }
}
