/*
 * Shows WPF message boxes and Windows Forms file and folder dialogs for view models. Every dialog
 * runs through IWindowManager.Invoke with the caller's owner object. Message boxes also take their
 * owner window and title from the window manager, so callers pass only a title, the text and the
 * requesting object. Results come back as bool, bool? or a path string, with null meaning the user
 * cancelled.
 */
using System.Windows;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace JalreTor.Infrastructure.Ui
{
    public class DialogManager : IDialogManager
    {
        private readonly IWindowManager _windowManager;

        public DialogManager(IWindowManager windowManager)
        {
            _windowManager = windowManager;
        }

        public void ShowError(string title, string message, object owner)
        {
            // Hand, Exclamation and Asterisk have the same values as Error, Warning and
            // Information in the WPF enum.
            ShowMessageBox(title, message, owner, MessageBoxImage.Hand);
        }

        public void ShowWarning(string title, string message, object owner)
        {
            ShowMessageBox(title, message, owner, MessageBoxImage.Exclamation);
        }

        public void ShowMessage(string title, string message, object owner)
        {
            ShowMessageBox(title, message, owner, MessageBoxImage.Asterisk);
        }

        public bool ShowYesNo(string title, string message, object owner)
        {
            MessageBoxResult result = _windowManager.Invoke(owner, () => MessageBox.Show(_windowManager.FindWindowOwner(owner),
                                                                                          message,
                                                                                          _windowManager.GetWindowTitle(title),
                                                                                          MessageBoxButton.YesNo,
                                                                                          MessageBoxImage.Asterisk));

            // Any answer other than Yes counts as false.
            return result == MessageBoxResult.Yes;
        }

        public bool? ShowYesNoCancel(string title, string message, object owner)
        {
            MessageBoxResult result = _windowManager.Invoke(owner, () => MessageBox.Show(_windowManager.FindWindowOwner(owner),
                                                                                          message,
                                                                                          _windowManager.GetWindowTitle(title),
                                                                                          MessageBoxButton.YesNoCancel,
                                                                                          MessageBoxImage.Asterisk));
            // Cancel maps to null, Yes to true and No to false.
            return result == MessageBoxResult.Cancel ? null : (bool?)(result == MessageBoxResult.Yes);
        }

        public string ShowFileOpenDialog(string initialDirectory, string filter, object owner)
        {
            // The dialog object is built on the calling thread and shown only inside Invoke; with
            // single selection, FileName holds the one chosen path.
            OpenFileDialog dialog = new OpenFileDialog
            {
                Multiselect = false,
                Filter = filter,
                InitialDirectory = initialDirectory,
            };

            // Any result other than OK, such as Cancel, returns null.
            return _windowManager.Invoke(owner, () => dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null);
        }

        public string ShowFolderBrowserDialog(object owner, string selectedPath)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            // With no path given, the dialog keeps its own default selection.
            if (selectedPath != null)
                dialog.SelectedPath = selectedPath;

            return _windowManager.Invoke(owner, () => dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null);
        }

        private void ShowMessageBox(string title, string message, object owner, MessageBoxImage msgboxImage)
        {
            _windowManager.Invoke(owner, () => MessageBox.Show(_windowManager.FindWindowOwner(owner), message, _windowManager.GetWindowTitle(title), MessageBoxButton.OK, msgboxImage));
        }
    }
}
