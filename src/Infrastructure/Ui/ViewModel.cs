/*
 * Base class for view models that tracks the view currently showing it and lets it close that
 * view's window. The view side calls ViewAttached and ViewDetached and sets CloseWindowCallback
 * through the explicit interfaces. Subclasses react through OnViewAttached and OnViewDetached.
 * InvokeView and BeginInvokeView run code against the attached view on its dispatcher, and
 * ViewModel<TView> fixes the view type for those calls.
 */
using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace JalreTor.Infrastructure.Ui
{
    public abstract class ViewModel : INotifyPropertyChanged, IViewAware, INamed, ICanCloseWindow
    {
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value)
                    return;

                _name = value;
                this.OnPropertyChanged("Name");
            }
        }

        #region IViewAware

        /// <summary>
        /// Counts every non-null attach over the object's life and is never reset, so
        /// OnViewAttached can tell a first attach from later ones.
        /// </summary>
        private int _attachCount;
        private object _attachedView;

        object IViewAware.AttachedView
        {
            get { return _attachedView; }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        void IViewAware.ViewAttached(object view)
        {
            // Reattaching the same view does nothing. Switching straight to another view raises
            // OnViewDetached for the old view before OnViewAttached for the new one, and passing
            // null acts like a detach.
            if (_attachedView == view)
                return;

            if (_attachedView != null)
            {
                _attachedView = null;
                this.OnViewDetached();
            }

            _attachedView = view;
            if (_attachedView != null)
            {
                this._attachCount++;
                // isReattached is false on the first attach and true from the second, e.g. after
                // the view is unloaded and loaded again.
                this.OnViewAttached(_attachCount > 1);
            }
        }

        void IViewAware.ViewDetached()
        {
            if (_attachedView == null)
                return;

            _attachedView = null;
            this.OnViewDetached();
        }

        protected virtual void OnViewAttached(bool isReattached)
        {
        }

        protected virtual void OnViewDetached()
        {
        }

        #endregion

        #region ICanCloseWindow

        private Action<bool?> _closeWindowCallback;
        Action<bool?> ICanCloseWindow.CloseWindowCallback
        {
            set { _closeWindowCallback = value; }
        }

        public void CloseWindow(bool? result = null)
        {
            // Without a callback, e.g. while no view is attached, the call does nothing.
            if (_closeWindowCallback != null)
                _closeWindowCallback(result);
        }

        #endregion

        public void InvokeView(Action action)
        {
            this.InvokeView<object>(_ => action());
        }

        public void BeginInvokeView(Action action)
        {
            this.BeginInvokeView<object>(_ => action());
        }

        public void InvokeView<TView>(Action<TView> action) where TView : class
        {
            // When no view is attached, or it is not a TView or not a DispatcherObject, the cast
            // yields null and the action runs at once on the calling thread with a null view.
            TView view = _attachedView as TView;
            (view as DispatcherObject).Invoke(() => action(view));
        }

        public void BeginInvokeView<TView>(Action<TView> action) where TView : class
        {
            // In the same null case, the action runs as a thread-pool task instead of on a
            // dispatcher.
            TView view = _attachedView as TView;
            (view as DispatcherObject).BeginInvoke(() => action(view));
        }
    }

    /// <summary>
    /// Fixes TView so subclasses can call InvokeView with a typed view without naming the type each
    /// time.
    /// </summary>
    public abstract class ViewModel<TView> : ViewModel where TView : class
    {
        protected void InvokeView(Action<TView> action)
        {
            this.InvokeView<TView>(action);
        }

        protected void BeginInvokeView(Action<TView> action)
        {
            this.BeginInvokeView<TView>(action);
        }
    }
}
