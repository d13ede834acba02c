/*
 * Holds the password typed into the prompt and offers OK and Cancel commands, which close the
 * hosting window with true or false through the view. The view supplies the text through
 * SetPassword, and nothing here checks it.
 */
using JalreTor.Infrastructure.Ui;

namespace JalreTor.DatabaseRepair.DatabasePasswordPrompt
{
  public class DatabasePasswordPromptViewModel : ViewModel
  {
    private string _password;

    public DelegateCommand OkCommand { get; set; }
    public DelegateCommand CancelCommand { get; set; }

    public string Password
    {
      get { return _password; }
      set
      {
        // Returning early on an equal value stops PropertyChanged from firing when the view sends
        // the same text again.
        if (_password == value)
          return;
        _password = value;
        OnPropertyChanged("Password");
      }
    }

    public DatabasePasswordPromptViewModel()
    {
      OkCommand = new DelegateCommand(OnOk) { CanExecute = true };
      CancelCommand = new DelegateCommand(OnCancel) { CanExecute = true };
    }

    private void OnOk()
    {
      InvokeView(() => CloseWindow(true));
    }

    private void OnCancel()
    {
      InvokeView(() => CloseWindow(false));
    }

    public void SetPassword(string password)
    {
      Password = password;
    }
  }
}
