/*
 * View model for copying timeline activities from one database file into another. Changing either
 * path or IsImporting refreshes the CanExecute flags of the four commands. Import starts a
 * TimelineActivityImporter on a background task, and its continuation resets IsImporting and
 * reports the outcome through the dialog manager. Cancel signals the token source made by the
 * latest import. The LogViewModel also serves as the ILog the import writes to.
 */
using System;
using System.Linq;
using System.Threading;
using JalreTor.DatabaseRepair;
using JalreTor.Helpers;
using JalreTor.Infrastructure;
using JalreTor.Infrastructure.Ui;
using JalreTor.Log;

namespace JalreTor.TimelineActivityImport
{
    public class TimelineActivityImportViewModel : ViewModel
    {
        private readonly IDialogManager _dialogManager;
        
        private readonly ILog _log;

        /// <summary>
        /// Created anew by each Import and read by Cancel.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public LogViewModel LogViewModel { get; set; }

        public DelegateCommand BrowseSourceCommand { get; private set; }

        public DelegateCommand BrowseTargetCommand { get; private set; }

        public DelegateCommand ImportCommand { get; private set; }

        public DelegateCommand CancelCommand { get; private set; }

        private string _sourceDatabasePath;

        public string SourceDatabasePath
        {
            get { return _sourceDatabasePath; }
            set
            {
                // Equal values return early, so no change notification or command refresh happens;
                // the other setters work the same way.
                if (_sourceDatabasePath == value) return;

                _sourceDatabasePath = value;
                OnPropertyChanged("SourceDatabasePath");
                OnDatabasePathChanged();
            }
        }

        private string _targetDatabasePath;

        public string TargetDatabasePath
        {
            get { return _targetDatabasePath; }
            set
            {
                if (_targetDatabasePath == value) return;

                _targetDatabasePath = value;
                OnPropertyChanged("TargetDatabasePath");
                OnDatabasePathChanged();
            }
        }

        private bool _isImporting;

        public bool IsImporting
        {
            get { return _isImporting; }
            set
            {
                if (_isImporting == value) return;

                _isImporting = value;
                OnPropertyChanged("IsImporting");
                OnIsImportingChanged();
            }
        }

        public TimelineActivityImportViewModel(
            IDialogManager dialogManager, 
            LogViewModel logViewModel)
        {
            Name = "Import Timeline Activities";
            _dialogManager = dialogManager;
            LogViewModel = logViewModel;
            // The same LogViewModel object is used for logging through the ILog interface.
            _log = LogViewModel;

            BrowseSourceCommand = new DelegateCommand(BrowseSource);
            BrowseTargetCommand = new DelegateCommand(BrowseTarget);
            ImportCommand = new DelegateCommand(Import);
            CancelCommand = new DelegateCommand(Cancel);
            // Sets the starting flags: with both paths null, the paths compare equal, so only the
            // two browse commands are enabled.
            RefreshCommandsCanExecute();
        }

        protected override void OnViewAttached(bool isReattached)
        {
            // Re-evaluates the flags each time a view is attached or reattached.
            RefreshCommandsCanExecute();
        }

        private void BrowseSource()
        {
            SourceDatabasePath = Browse(SourceDatabasePath);
        }

        private void BrowseTarget()
        {
            TargetDatabasePath = Browse(TargetDatabasePath);
        }

        /// <summary>
        /// Opens the file dialog in the directory of the current path, or with a null directory if
        /// that path can't be parsed; if the dialog returns null, the old path is kept.
        /// </summary>
        private string Browse(string existingPath)
        {
            string directoryPath;
            try
            {
                directoryPath = System.IO.Path.GetDirectoryName(existingPath);
            }
            catch
            {
                directoryPath = null;
            }

            var browsedPath = _dialogManager.ShowFileOpenDialog(directoryPath, "CyveTor Databases|CyveTor.sdf|All Files|*.*", this);
            return browsedPath ?? existingPath;
        }

        private void Import()
        {
            // The import refuses to start while CyveTor processes are running, since they may
            // hold the database files.
            if (WindowsHelper.GetRunningCyveTorProcesses().Any())
            {
                _dialogManager.ShowError("Error starting TimelineActivityImport Tool", "CyveTor or CyveTorClient are still running. " + Environment.NewLine + Environment.NewLine + "Right click on CyveTor icon and choose exit" + Environment.NewLine + "or end the process in Task manager then try again.", this);
                return;
            }
            // Setting this first disables browsing and Import and enables Cancel through
            // OnIsImportingChanged.
            IsImporting = true;
            _cancellationTokenSource = new CancellationTokenSource();

            // Clears the log so it shows only this run.
            _log.Clear();

            var importer = new TimelineActivityImporter(SourceDatabasePath, TargetDatabasePath, _log);
            // The continuation runs whether the task succeeded, faulted or was canceled, so
            // IsImporting is reset in every case.
            importer.ImportAsync(_cancellationTokenSource.Token)
                .ContinueWith(t =>
                {
                    IsImporting = false;

                    // Faulted is checked before canceled; the AggregateException is logged in
                    // full. A cancellation thrown with this token ends the task as canceled, not
                    // faulted.
                    if (t.Exception != null)
                    {
                        _log.Add(t.Exception.ToString());
                        _log.Add("Error importing timeline activities");
                        _dialogManager.ShowMessage("Error", "Error occured. No activities have been imported.", this);
                    }
                    else if (t.IsCanceled)
                    {
                        _log.Add("Canceled");
                        _dialogManager.ShowMessage("Canceled", "Canceled by user. No activities have been imported.", this);
                    }
                    else
                    {
                        _dialogManager.ShowMessage("Completed", "Activities imported successfully.", this);
                    }
                });
        }

        /// <summary>
        /// Only requests cancellation; the importer stops at its next token check, and the
        /// continuation above reports the result.
        /// </summary>
        private void Cancel()
        {
            _log.Add("Cancel requested");
            _cancellationTokenSource.Cancel();
        }

        private void OnIsImportingChanged()
        {
            RefreshCommandsCanExecute();
        }

        /// <summary>
        /// Assignments run through InvokeView. Example: while importing, only Cancel is enabled;
        /// when idle, Import also needs valid paths.
        /// </summary>
        private void RefreshCommandsCanExecute()
        {
            InvokeView(() =>
            {
                BrowseSourceCommand.CanExecute = !IsImporting;
                BrowseTargetCommand.CanExecute = !IsImporting;
                ImportCommand.CanExecute = !IsImporting && DatabasePathsValid();
                CancelCommand.CanExecute = IsImporting;
            });
        }

        /// <summary>
        /// True only when the paths differ, ignoring case, and both files exist; for example,
        /// 'C:\a.sdf' and 'c:\A.SDF' compare equal, so Import stays disabled. Any exception counts
        /// as invalid.
        /// </summary>
        private bool DatabasePathsValid()
        {
            try
            {
                return string.Compare(SourceDatabasePath, TargetDatabasePath, StringComparison.InvariantCultureIgnoreCase) != 0 &&
                    System.IO.File.Exists(SourceDatabasePath) && System.IO.File.Exists(TargetDatabasePath);
            }
            catch
            {
                return false;
            }
        }

        private void OnDatabasePathChanged()
        {
            RefreshCommandsCanExecute();
        }
    }
}
