/*
 * Shows error, warning and plain messages and yes/no prompts for an owner, and opens file and
 * folder pickers. ShowYesNoCancel returns a nullable bool, and the pickers return the chosen path
 * as a string.
 */
namespace JalreTor.Infrastructure.Ui
{
  public interface IDialogManager
  {
    void ShowError(string title, string message, object owner);
    void ShowWarning(string title, string message, object owner);
    void ShowMessage(string title, string message, object owner);
    bool ShowYesNo(string title, string message, object owner);
    bool? ShowYesNoCancel(string title, string message, object owner);
    string ShowFileOpenDialog(string initialDirectory, string filter, object owner);
    string ShowFolderBrowserDialog(object owner, string selectedPath = null);
  }
}
