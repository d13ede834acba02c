/*
 * An ICommand whose executability is a plain settable flag rather than a predicate. Setting
 * CanExecute raises PropertyChanged and then CanExecuteChanged, so both property bindings and
 * command sources refresh. Execute forwards to whichever delegate the constructor received.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace JalreTor.Infrastructure.Ui
{
    public class DelegateCommand : ICommand, INotifyPropertyChanged
    {
        private readonly Action<object> _executeDelegateWithParameter;
        private readonly Action _executeDelegateWithoutParameter;

        /// <summary>
        /// Starts false, so a new command reports that it cannot execute until CanExecute is set to
        /// true.
        /// </summary>
        private bool _canExecute;
        public bool CanExecute
        {
            get { return _canExecute; }
            set
            {
                if (_canExecute == value)
                    return;
                _canExecute = value;

                this.OnPropertyChanged("CanExecute");
                this.OnCanExecuteChanged();
            }
        }

        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value)
                    return;
                _name = value;

                this.OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Both events start with an empty handler, so they can be raised without null checks.
        /// </summary>
        public event EventHandler CanExecuteChanged = delegate { };
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public DelegateCommand(Action executeDelegateWithoutParameter)
        {
            _executeDelegateWithoutParameter = executeDelegateWithoutParameter;
        }

        public DelegateCommand(Action<object> executeDelegateWithParameter)
        {
            _executeDelegateWithParameter = executeDelegateWithParameter;
        }

        bool ICommand.CanExecute(object parameter)
        {
            return this.CanExecute;
        }

        public void Execute(object parameter)
        {
            // Each constructor assigns just one delegate field; the parameterless form drops the
            // parameter.
            if (_executeDelegateWithParameter != null)
                _executeDelegateWithParameter(parameter);
            else
                _executeDelegateWithoutParameter();
        }

        /// <summary>
        /// Replaces the CanExecuteChanged list with an empty handler; PropertyChanged subscribers
        /// stay attached.
        /// </summary>
        public void RemoveAllSubscribers()
        {
            this.CanExecuteChanged = delegate { };
        }

        private void OnCanExecuteChanged()
        {
            this.CanExecuteChanged(this, EventArgs.Empty);
        }

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
