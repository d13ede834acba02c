/*
 * Drives the database repair screen. The user picks a database file, which is pre-filled from a
 * fixed default location when that file exists. Repair then runs a DatabaseRepairer in the
 * background and writes its messages to the shared log. While a repair runs, Browse and Repair are
 * disabled and Cancel is enabled; Cancel signals the repair through a cancellation token. If a
 * failed repair's native error equals SSCE_M_INVALIDSRCPASSWORD, a password prompt opens on the
 * view thread, and a confirmed prompt runs Repair again with the entered password. No repair
 * starts while a CyveTor or CyveTorClient process is running.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Threading;
using JalreTor.DatabaseRepair.DatabasePasswordPrompt;
using JalreTor.Log;
using JalreTor.Infrastructure.Ui;
using JalreTor.Infrastructure;
using System.Threading.Tasks;
using JalreTor.Helpers;

namespace JalreTor.DatabaseRepair
{
    public class DatabaseRepairViewModel : ViewModel
    {
        #region Constants

        /// <summary>
        /// Compared with SqlCeException.NativeError to decide whether a failed repair should lead
        /// to the password prompt.
        /// </summary>
        private const int SSCE_M_INVALIDSRCPASSWORD = 25140;

        #endregion

        #region Fields

        private readonly IDialogManager _dialogManager;
        private readonly IWindowManager _windowManager;
        private readonly Func<DatabasePasswordPromptViewModel> _createDatabasePasswordPromptViewModel;
        /// <summary>
        /// A new source is created for each repair run, and Cancel signals whichever source the
        /// latest run created.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private string _databasePath;
        private bool _isRepairing;
        private readonly ILog _log;

        #endregion

        #region Properties

        public DelegateCommand BrowseCommand { get; set; }
        public DelegateCommand RepairCommand { get; set; }
        public DelegateCommand CancelCommand { get; set; }

        public string DatabasePath
        {
            get { return _databasePath; }
            set
            {
                // Ignoring unchanged values avoids redundant change notifications and a needless
                // re-check of the file.
                if (_databasePath == value)
                    return;

                _databasePath = value;
                OnPropertyChanged("DatabasePath");
                // Re-evaluates whether Repair can run each time the path changes, whether it came
                // from Browse or from the default location.
                OnDatabasePathChanged();
            }
        }

        public bool IsRepairing
        {
            get { return _isRepairing; }
            set
            {
                if (_isRepairing == value)
                    return;

                _isRepairing = value;
                OnPropertyChanged("IsRepairing");
                OnIsRepairingChanged();
            }
        }

        public LogViewModel LogViewModel { get; private set; }

        #endregion

        #region Constructors

        public DatabaseRepairViewModel(IDialogManager dialogManager, IWindowManager windowManager, LogViewModel logViewModel,
            Func<DatabasePasswordPromptViewModel> createDatabasePasswordPromptViewModel)
        {
            Name = "Repair Database";
            LogViewModel = logViewModel;
            _createDatabasePasswordPromptViewModel = createDatabasePasswordPromptViewModel;
            // The log view model doubles as the ILog the repairer writes to, so repair messages
            // appear in the view's log.
            _log = LogViewModel;
            _dialogManager = dialogManager;
            _windowManager = windowManager;

            BrowseCommand = new DelegateCommand(Browse);
            // The lambda calls Repair without a password; a password is supplied only by the retry
            // after the prompt.
            RepairCommand = new DelegateCommand(() => Repair());
            CancelCommand = new DelegateCommand(Cancel);

            // Sets the initial states: Browse is enabled, Cancel is disabled, and Repair is
            // disabled because File.Exists returns false for the still-null path.
            RefreshCommandsCanExecute();
        }

        #endregion

        #region Overriden methods

        protected override void OnViewAttached(bool isReattached)
        {
            // Only the first attachment looks for the default database, so reattaching the view
            // keeps whatever path the user chose.
            if (!isReattached)
            {
                try
                {
                    // The path is set only if the file exists, which also enables Repair; any
                    // exception here is logged instead of thrown.
                    string cyvetorPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Oblatix\CyveTor\CyveTor.sdf");
                    if (File.Exists(cyvetorPath))
                        DatabasePath = cyvetorPath;
                }
                catch (Exception ex)
                {
                    LogViewModel.Add(ex.ToString());
                }
            }
        }

        #endregion

        #region Commands

        private void Browse()
        {
            string existingDirectory;
            try
            {
                // GetDirectoryName gives null for a null path and can throw for malformed text;
                // either way the dialog opens with no starting folder.
                existingDirectory = Path.GetDirectoryName(DatabasePath);
            }
            catch
            {
                existingDirectory = null;
            }

            string selectedPath = _dialogManager.ShowFileOpenDialog(existingDirectory, "CyveTor Databases|CyveTor.sdf|All Files|*.*", this);
            if (selectedPath != null)
                DatabasePath = selectedPath;
        }

        private void Repair(string password=null)
        {
            // While a CyveTor or CyveTorClient process runs, only the error dialog is shown, and
            // no state changes.
            if (WindowsHelper.GetRunningCyveTorProcesses().Any())
            {
                _dialogManager.ShowError("Error starting DatabaseRepair Tool", "CyveTor or CyveTorClient are still running. " + Environment.NewLine + Environment.NewLine +
                    "Right click on CyveTor icon and choose exit" + Environment.NewLine +
                    "or end the process in Task manager then try again.", this);
            }
            else
            {
                // Setting IsRepairing disables Browse and Repair and enables Cancel through
                // RefreshCommandsCanExecute.
                IsRepairing = true;

                _cancellationTokenSource = new CancellationTokenSource();
                _log.Clear();
                // Written by the first continuation and read by the second; the second starts only
                // after the first finishes, so the flag is settled before it is checked.
                bool askForPasswordPrompt = false;
                new DatabaseRepairer(DatabasePath, _log, password)
                    .RepairAsync(_cancellationTokenSource.Token)
                    .ContinueWith(t =>
                    {
                        // A faulted task carries an AggregateException; a canceled task has no
                        // exception and is reported on the next branch.
                        if (t.Exception != null)
                        {
                            _log.Add(t.Exception.ToString());
                            _log.Add("Error repairing database");

                            if (IsInvalidPasswordException(t.Exception))
                            {
                                askForPasswordPrompt = true;
                            }
                        }
                        else if (t.IsCanceled)
                        {
                            _log.Add("Canceled");
                        }

                        // Runs on the thread pool; RefreshCommandsCanExecute marshals the command
                        // updates back to the view.
                        IsRepairing = false;
                    })
                    .ContinueWith(t =>
                    {
                        if(askForPasswordPrompt)
                        {
                            // The prompt is a modal dialog, so it is created and shown through
                            // InvokeView instead of on the thread-pool continuation.
                            InvokeView(() =>
                            {
                                var viewModel = _createDatabasePasswordPromptViewModel();

                                if(_windowManager.ShowDialog(viewModel, this) == true)
                                {
                                    // A confirmed prompt starts a whole new run with the entered
                                    // password, repeating the process check and clearing the log;
                                    // if the same error recurs, the prompt appears again.
                                    Repair(viewModel.Password);
                                }
                            });
                        }
                    });
            }
        }

        private bool IsInvalidPasswordException(Exception exception)
        {
            // AggregateException.InnerException is its first inner exception, so only that one is
            // inspected; for example, a SqlCeException with NativeError 25140 gives true, and
            // anything else gives false.
            var sqlCeException = exception.InnerException as SqlCeException;
            return sqlCeException != null && sqlCeException.NativeError == SSCE_M_INVALIDSRCPASSWORD;
        }

        private void Cancel()
        {
            _log.Add("Cancel requested");
            // Signals the token passed to the current RepairAsync call; the first continuation
            // resets IsRepairing once that task ends.
            _cancellationTokenSource.Cancel();
        }

        #endregion

        #region Event handlers

        private void OnIsRepairingChanged()
        {
            RefreshCommandsCanExecute();
        }

        #endregion

        #region Methods

        private void RefreshCommandsCanExecute()
        {
            InvokeView(() =>
            {
                // Browse and Repair stay disabled while a repair runs, Repair also while the path
                // names no file, and Cancel is enabled only during a repair.
                BrowseCommand.CanExecute = !IsRepairing;
                RepairCommand.CanExecute = !IsRepairing && File.Exists(DatabasePath);
                CancelCommand.CanExecute = IsRepairing;
            });
        }

        private void OnDatabasePathChanged()
        {
            try
            {
                // File.Exists returns false for a null or empty path, and the catch treats any
                // other failure as a path that cannot be repaired.
                RepairCommand.CanExecute = File.Exists(DatabasePath);
            }
            catch
            {
                RepairCommand.CanExecute = false;
            }
        }

        #endregion
    }
}
