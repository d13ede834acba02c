/*
 * Sizes a window for the repair view: centred on its owner, opened at 1000 by 600, never smaller
 * than 500 by 300, with manual sizing so content does not override these sizes.
 */
using System.Windows;
using JalreTor.Infrastructure.Ui;

namespace JalreTor.DatabaseRepair
{
    public class DatabaseRepairWindowInitializer : IWindowInitializer
    {
        #region IWindowInitializer Members

        public void Initialize(Window window)
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.MinWidth = 500;
            window.MinHeight = 300;
            window.Width = 1000;
            window.Height = 600;
            window.SizeToContent = SizeToContent.Manual;
        }

        #endregion
    }
}
