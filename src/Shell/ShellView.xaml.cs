using System.Windows.Controls;
using JalreTor.Infrastructure.Ui;

namespace JalreTor.Shell
{
    /// <summary>
    /// View for Shell.
    /// </summary>
    public partial class ShellView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ShellView"/> class.
        /// </summary>
        public ShellView()
        {
            InitializeComponent();

            // The instance is not kept in a field; its constructor links this view to its view
            // model.
            new ViewModelCoordinator(this);
        }
    }
}
