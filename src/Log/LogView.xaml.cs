/*
 * WPF control that shows log text in a text box and carries out the view's three operations:
 * append a new line, replace the last line, and clear. The constructor loads the XAML and hands
 * the control to a ViewModelCoordinator.
 */
using System;
using System.Windows.Controls;
using JalreTor.Infrastructure.Ui;

namespace JalreTor.Log
{
    /// <summary>
    /// View for Log.
    /// </summary>
    public partial class LogView : UserControl, ILogView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogView"/> class.
        /// </summary>
        public LogView()
        {
            InitializeComponent();

            new ViewModelCoordinator(this);
        }

        void ILogView.AppendToLog(String text)
        {
            // A line break is added only between entries, so the first entry has no leading blank
            // line.
            if (LogTextBox.Text != "")
                LogTextBox.AppendText(Environment.NewLine);
            LogTextBox.AppendText(text);
            // Scrolling after each append keeps the newest entry in view.
            LogTextBox.ScrollToEnd();
        }

        void ILogView.UpdateLog(String text)
        {
            if (text.Length == 0)
                return;

            // Update replaces only the text after the last line break. With no break, the whole
            // text is replaced. With a trailing break, the text is appended as a new last line.
            // Otherwise "a\r\nb" updated with "c" becomes "a\r\nc".
            var lastNewLineIndex = LogTextBox.Text.LastIndexOf(Environment.NewLine);
            if (lastNewLineIndex == -1)
                LogTextBox.Text = text;
            else if (lastNewLineIndex == LogTextBox.Text.Length - Environment.NewLine.Length)
                LogTextBox.AppendText(text);
            else
                LogTextBox.Text = LogTextBox.Text.Substring(0, lastNewLineIndex + Environment.NewLine.Length) + text;
        }

        void ILogView.ClearLog()
        {
            LogTextBox.Clear();
        }
    }
}
