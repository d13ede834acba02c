/*
 * Code-behind that loads the XAML and attaches a ViewModelCoordinator to this view.
 */
using JalreTor.Infrastructure.Ui;

namespace JalreTor.TimelineActivityImport
{
    public partial class TimelineActivityImportView
    {
        public TimelineActivityImportView()
        {
            InitializeComponent();
            new ViewModelCoordinator(this);
        }
    }
}
