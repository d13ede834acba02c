/*
 * Startup handler builds the container from this assembly, resolves the application controller and
 * hands control to its Run method.
 */
using System.Windows;
using JalreTor.Infrastructure;
using JalreTor.Infrastructure.Ioc;

namespace JalreTor
{
    public partial class App
    {
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            new ApplicationConfigurator()
                .WithAssembly(GetType().Assembly)
                .Configure()
                .GetInstance<IApplicationController>()
                .Run();
        }
    }
}
