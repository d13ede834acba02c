/*
 * Hosts the password prompt control and copies every change in the password box into the view
 * model, because a WPF PasswordBox's Password is not a bindable dependency property.
 */
using System.Windows;
using System.Windows.Controls;
using JalreTor.Infrastructure.Ui;

namespace JalreTor.DatabaseRepair.DatabasePasswordPrompt
{
  /// <summary>
  /// Interaction logic for DatabasePasswordPromptView.xaml
  /// </summary>
  public partial class DatabasePasswordPromptView : UserControl
  {
    public DatabasePasswordPromptView()
    {
      InitializeComponent();

      new ViewModelCoordinator(this);
    }

    /// <summary>
    /// The DataContext must already be a DatabasePasswordPromptViewModel, or the cast throws.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
      ((DatabasePasswordPromptViewModel)DataContext).SetPassword(txtPassword.Password);
    }
  }
}
