/*
 * Connects a view element to the view model in its DataContext over the view's lifetime. While the
 * view is loaded, the current DataContext is told the view is attached and given a callback that
 * closes the enclosing window. On unload, on a DataContext change, or on dispatcher shutdown, the
 * view model is detached and the callback removed. DataContext changes before load are ignored,
 * because the Loaded handler attaches whatever context is current then.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace JalreTor.Infrastructure.Ui
{
    public class ViewModelCoordinator
    {
        private readonly FrameworkElement _view;

        public ViewModelCoordinator(FrameworkElement view)
        {
            this._view = view;
            this._view.Loaded += View_Loaded;
            this._view.Unloaded += View_Unloaded;
            this._view.DataContextChanged += View_DataContextChanged;
        }

        private void View_Loaded(object sender, RoutedEventArgs e)
        {
            // Shutdown can end the dispatcher without raising Unloaded, so this handler makes sure
            // the view model still sees a detach; it is removed again on unload.
            this._view.Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
            this.AttachView(_view.DataContext);
        }

        private void View_Unloaded(object sender, RoutedEventArgs e)
        {
            this._view.Dispatcher.ShutdownStarted -= Dispatcher_ShutdownStarted;
            DetachView(_view.DataContext);
        }

        private void View_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this._view.IsLoaded)
            {
                // The old context is detached before the new one is attached, so the previous view
                // model loses its close callback.
                DetachView(e.OldValue);
                this.AttachView(e.NewValue);
            }
        }

        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            this._view.Dispatcher.ShutdownStarted -= this.Dispatcher_ShutdownStarted;
            // Skipped once the view is unloaded, since View_Unloaded has already detached.
            if (this._view.IsLoaded)
                DetachView(_view.DataContext);
        }

        private void AttachView(object dataContext)
        {
            IViewAware viewAware = dataContext as IViewAware;
            if (viewAware != null)
                viewAware.ViewAttached(this._view);

            ICanCloseWindow closeWindow = dataContext as ICanCloseWindow;
            if (closeWindow != null)
                closeWindow.CloseWindowCallback = OnCloseWindow;
        }

        private void OnCloseWindow(bool? dialogResult)
        {
            // The search runs up the visual tree from the view, so a view that is not inside a
            // Window ignores the close request.
            Window window = _view.FindAncestor<Window>();
            if (window != null)
            {
                // DialogResult may only be set on a window shown with ShowDialog; on any other
                // window, even while another window is modal, the setter throws and only Close runs.
                try { window.DialogResult = dialogResult; }
                catch (InvalidOperationException) { }

                window.Close();
            }
        }

        private static void DetachView(object dataContext)
        {
            IViewAware viewAware = dataContext as IViewAware;
            if (viewAware != null)
                viewAware.ViewDetached();

            ICanCloseWindow closeWindow = dataContext as ICanCloseWindow;
            if (closeWindow != null)
                closeWindow.CloseWindowCallback = null;
        }
    }
}
