/*
 * Lets a view model hold its attached view and be told when a view is attached or detached.
 */
namespace JalreTor.Infrastructure.Ui
{
  public interface IViewAware
  {
    object AttachedView { get; }
    void ViewAttached(object view);
    void ViewDetached();
  }
}
