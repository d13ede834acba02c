/*
 * Module initializer that binds views to view models for every type in this assembly, using the
 * ViewModelBinder taken from the service locator.
 */
using System.Reflection;
using System.Windows;
using JalreTor.Infrastructure.Ioc;
using JalreTor.Infrastructure.Ui;

namespace JalreTor
{
    public class JalreTorModuleInitializer : IModuleInitializer
    {
        private readonly IServiceLocator _serviceLocator;

        public JalreTorModuleInitializer(
            IServiceLocator serviceLocator)
        {
            _serviceLocator = serviceLocator;
        }

        public void Initialize()
        {
            // When no WPF Application object exists, binding is skipped.
            if (Application.Current != null)
                _serviceLocator.GetInstance<ViewModelBinder>().BindAll(Assembly.GetExecutingAssembly());
        }
    }
}
