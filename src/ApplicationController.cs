/*
 * Application controller resolved at startup: Run hooks the WPF Exit event, sets the window
 * manager's application name and opens the shell view model; Exit shuts the WPF application down.
 */
using System.Windows;
using JalreTor.Infrastructure.Ui;
using JalreTor.Shell;

namespace JalreTor
{
    public class ApplicationController : IApplicationController
    {
        private readonly IWindowManager _windowManager;

        public ApplicationController(
            IWindowManager windowManager)
        {
            _windowManager = windowManager;
        }

        public void Run()
        {
            // Both Run and Exit use Application.Current, so they must run after the WPF
            // Application object exists.
            Application.Current.Exit += (sender, e) => OnExit();

            _windowManager.ApplicationName = "CyveTor Client Tools";

            _windowManager.Show<ShellViewModel>(null);
        }

        public void Exit()
        {
            Application.Current.Shutdown();
        }

        private void OnExit()
        {
        }
    }
}
