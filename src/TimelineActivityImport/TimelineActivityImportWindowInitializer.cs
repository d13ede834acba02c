/*
 * Window initializer that centres the window on its owner, opens it at 1000 by 600 with a 500 by
 * 300 minimum, and turns off sizing to content.
 */
using JalreTor.Infrastructure.Ui;
using System.Windows;

namespace JalreTor.TimelineActivityImport
{
    public class TimelineActivityImportWindowInitializer : IWindowInitializer
    {
        public void Initialize(Window window)
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.MinWidth = 500;
            window.MinHeight = 300;
            window.Width = 1000;
            window.Height = 600;
            window.SizeToContent = SizeToContent.Manual;
        }
    }
}
