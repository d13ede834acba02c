/*
 * Runs code on the thread that owns a WPF object, and treats a null object as having no owning
 * thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace JalreTor.Infrastructure.Ui
{
    public static class DispatcherObjectExtensions
    {
        public static void Invoke(this DispatcherObject dispatcherObject, Action action)
        {
            // Runs inline when already on the owner's thread. Otherwise it blocks until the
            // dispatcher has run the action.
            if (dispatcherObject == null || dispatcherObject.CheckAccess())
                action();
            else
                dispatcherObject.Dispatcher.Invoke(action);
        }

        public static T Invoke<T>(this DispatcherObject dispatcherObject, Func<T> func)
        {
            // The closure writes the result, which can be read after Invoke returns because that
            // call is synchronous.
            T result = default(T);
            dispatcherObject.Invoke(() => { result = func(); });
            return result;
        }

        public static void BeginInvoke(this DispatcherObject dispatcherObject, Action action)
        {
            // With no object, the action goes to the thread pool. With one, it is always queued,
            // even when called from the owning thread.
            if (dispatcherObject == null)
                Task.Factory.StartNew(action);
            else
                dispatcherObject.Dispatcher.BeginInvoke(action);
        }
    }
}
