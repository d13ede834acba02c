/*
 * Shell view model that exposes two commands enabled at construction. Each command asks the
 * injected window manager to show a dialog for one tool's view model, database repair or timeline
 * activity import, and passes itself as the owner.
 */
using JalreTor.DatabaseRepair;
using JalreTor.Infrastructure.Ui;
using JalreTor.TimelineActivityImport;

namespace JalreTor.Shell
{
    /// <summary>
    /// View model for Shell.
    /// </summary>
    public class ShellViewModel : ViewModel
    {
        private readonly IWindowManager _windowManager;

        public DelegateCommand DatabaseRepairCommand { get; set; }

        public DelegateCommand TimelineActivityImportCommand { get; set; }

        public ShellViewModel(IWindowManager windowManager)
        {
            _windowManager = windowManager;
            // CanExecute is set once here and is not changed anywhere in this class.
            DatabaseRepairCommand = new DelegateCommand(DatabaseRepair) {CanExecute = true};

            TimelineActivityImportCommand = new DelegateCommand(TimelineActivityImport) {CanExecute = true};
        }

        private void DatabaseRepair()
        {
            _windowManager.ShowDialog<DatabaseRepairViewModel>(this);

        }

        private void TimelineActivityImport()
        {
            _windowManager.ShowDialog<TimelineActivityImportViewModel>(this);
        }
    }
}
