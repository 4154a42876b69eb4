/*
 * ICommand implementations that forward to delegates. CanExecute calls the predicate, or returns
 * true when there is none. Execute runs the action and then raises Executed. CanExecuteChanged is
 * linked to CommandManager.RequerySuggested, so WPF re-checks availability whenever it requeries.
 * The generic version casts the parameter to T before each call.
 */
using System;
using System.Windows.Input;
using System.Windows;

namespace GalsaTix.ViewModels
{
    public class DelegateCommand : ICommand
    {
        private Predicate<object> _canExecute;
        private Action<object> _execute;

        public DelegateCommand(Action<object> execute)
            :
                this(execute, null)
        {
        }

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            this._execute = execute;
            this._canExecute = canExecute;
        }


        public virtual bool CanExecute(object parameter)
        {
            if (_canExecute == null)
            {
                return true;
            }
            return _canExecute(parameter);
        }

        public virtual void Execute(object parameter)
        {
            _execute(parameter);
            OnExecuted();
        }

        /// <summary>
        /// Handlers are attached directly to RequerySuggested, which WPF holds only weakly, so a
        /// subscriber must keep its own reference to the handler.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public event EventHandler Executed;

        /// <summary>
        /// Exceptions from Executed handlers are swallowed here, unlike in the generic version,
        /// where they propagate to the caller.
        /// </summary>
        private void OnExecuted()
        {
            try
            {
                if (Executed != null)
                {
                    Executed(this, EventArgs.Empty);
                }
            }
            catch (Exception)
            {
            }
        }

        ~DelegateCommand()
        {
            Executed = null;
            _canExecute = null;
            _execute = null;
        }
    }

    public class DelegateCommand<T> : ICommand
    {
        private Action<T> _execute;
        private Predicate<T> _canExecute;
        public DelegateCommand(Action<T> execute)
            : this(execute, null)
        {

        }
        public DelegateCommand(Action<T> execute, Predicate<T> canExecute)
        {
            this._execute = execute;
            this._canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            if (_canExecute == null)
            {
                return true;
            }
            // The cast throws for a parameter of the wrong type, and for null when T is a
            // non-nullable value type.
            return _canExecute((T)parameter);
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
            if (Executed != null)
            {
                Executed(this, EventArgs.Empty);
            }
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public event EventHandler Executed;
    }
}
