/*
 * Code-behind for a WPF user control that loads its markup, then passes itself to a new
 * ViewModelCoordinator.
 */
using System.Windows.Controls;
using JalreTor.Infrastructure.Ui;

namespace JalreTor.DatabaseRepair
{
    public partial class DatabaseRepairView : UserControl
    {
        public DatabaseRepairView()
        {
            InitializeComponent();
            new ViewModelCoordinator(this);
        }
    }
}
