/*
 * Sets the shell window to open centred on screen and size itself to its content. The window can
 * be minimised but not resized or maximised.
 */
using System.Windows;
using JalreTor.Infrastructure.Ui;

namespace JalreTor.Shell
{
    public class ShellWindowInitializer : IWindowInitializer
    {
        public void Initialize(Window window)
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.ResizeMode = ResizeMode.CanMinimize;
        }
    }
}
