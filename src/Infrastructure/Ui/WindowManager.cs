/*
 * Opens WPF windows around view models or other content, either as modal dialogs or as modeless
 * windows. A view model can be resolved from the service locator first. CreateWindow sets the
 * icon, content, owner and title, centres the window on its owner, then applies any initializer
 * found by naming convention. Show routes through Invoke so the window is created via the owner
 * view model's InvokeView or the application dispatcher. ShowDialog creates the window on the
 * calling thread.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using JalreTor.Infrastructure.Ioc;

namespace JalreTor.Infrastructure.Ui
{
    public class WindowManager : IWindowManager
    {
        private readonly ViewWindowInitializerFinder _viewWindowInitializerFinder;
        private readonly IServiceLocator _serviceLocator;

        public ImageSource DefaultIcon { get; set; }

        public string ApplicationName { get; set; }

        public WindowManager(ViewWindowInitializerFinder viewWindowInitializerFinder, IServiceLocator serviceLocator)
        {
            _viewWindowInitializerFinder = viewWindowInitializerFinder;
            _serviceLocator = serviceLocator;
        }

        public bool? ShowDialog<TViewModel>(object owner)
        {
            return ShowDialog<TViewModel>(owner, null);
        }

        public bool? ShowDialog<TViewModel>(object owner, ImageSource icon)
        {
            var viewModel = _serviceLocator.GetInstance<TViewModel>();
            return ShowDialog(viewModel, owner, icon);
        }

        public bool? ShowDialog(object content, object owner)
        {
            return ShowDialog(content, owner, null);
        }

        public bool? ShowDialog(object content, object owner, ImageSource icon)
        {
            Window window = CreateWindow(content, owner, icon);
            // Dialogs stay off the taskbar; modeless windows from Show appear on it.
            window.ShowInTaskbar = false;
            return window.ShowDialog();
        }

        public void Show<TViewModel>(object owner)
        {
            Show<TViewModel>(owner, null);
        }

        public void Show<TViewModel>(object owner, ImageSource icon)
        {
            var viewModel = _serviceLocator.GetInstance<TViewModel>();
            Show(viewModel, owner, icon);
        }

        public void Show(object content, object owner)
        {
            Show(content, owner, null);
        }

        public void Show(object content, object owner, ImageSource icon)
        {
            Invoke(owner, () =>
            {
                Window window = CreateWindow(content, owner, icon);
                window.ShowInTaskbar = true;
                window.Show();
            });
        }

        private Window CreateWindow(object content, object owner, ImageSource icon)
        {
            // SizeToContent makes the window fit its content; the icon falls back to DefaultIcon
            // when none is given.
            var window = new Window {
                Icon = icon ?? DefaultIcon,
                Content = content,
                SizeToContent = SizeToContent.WidthAndHeight,
                UseLayoutRounding = true,
                Owner = FindWindowOwner(owner),
                Title = GetWindowTitle(content)
            };

            // Centring applies only when an owning window was found.
            if (window.Owner != null)
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Do after setting owner to allow ownership to be used when positioning the window.
            Type initializerType = _viewWindowInitializerFinder.FindWindowInitializerType(content.GetType());

            // Content types whose name does not end in ViewModel make the finder throw. The
            // initializer type must be resolvable from the service locator.
            if (initializerType != null)
                ((IWindowInitializer)_serviceLocator.GetInstance(initializerType)).Initialize(window);

            return window;
        }

        /// <summary>
        /// Examples: with "Orders" and ApplicationName "Shop" the title is "Orders - Shop". With
        /// "Orders" alone it is "Orders". With both empty it is the entry assembly's name.
        /// </summary>
        public string GetWindowTitle(string contentName)
        {
            if (string.IsNullOrEmpty(contentName))
                return string.IsNullOrEmpty(ApplicationName) ? Assembly.GetEntryAssembly().GetName().Name : ApplicationName;
            else
                return string.IsNullOrEmpty(ApplicationName) ? contentName : string.Format("{0} - {1}", contentName, ApplicationName);
        }

        public Window FindWindowOwner(object owner)
        {
            // The owner is the ancestor Window of a FrameworkElement, or of the attached view of
            // an IViewAware. Anything else gives no owner.
            if (owner is FrameworkElement)
                return ((FrameworkElement)owner).FindAncestor<Window>();
            else if (owner is IViewAware && ((IViewAware)owner).AttachedView is FrameworkElement)
                return ((FrameworkElement)((IViewAware)owner).AttachedView).FindAncestor<Window>();
            else
                return null;
        }

        private string GetWindowTitle(object content)
        {
            return GetWindowTitle(content is INamed ? ((INamed)content).Name : string.Empty);
        }

        public void Invoke(object owner, Action action)
        {
            // A ViewModel owner handles marshalling itself. Otherwise, off the UI thread the
            // action runs synchronously through the dispatcher. Without an Application, or already
            // on its thread, it runs inline.
            if (owner is ViewModel)
                ((ViewModel)owner).InvokeView(action);
            else if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
                Application.Current.Dispatcher.Invoke(action);
            else
                action.Invoke();
        }

        public T Invoke<T>(object owner, Func<T> func)
        {
            // Read after Invoke returns, so this holds func's result only if the action ran before
            // then; otherwise it stays default(T).
            T result = default(T);

            Invoke(owner, () =>
            {
                result = func.Invoke();
            });

            return result;
        }
    }
}
