/*
 * An ICommand that wraps a delegate to run and an optional predicate that decides whether it may
 * run. Without the predicate, the command is always enabled.
 */
using System;
using System.Windows.Input;

namespace Management.Wpf.Controls {
    public class RelayCommand : ICommand {
        #region Fields

        private readonly Action execute;
        private readonly Func<bool> canExecute;

        #endregion // Fields

        #region Constructors

        public RelayCommand(Action execute)
            : this(execute, null) {
        }

        public RelayCommand(Action execute, Func<bool> canExecute) {
            if (execute == null) {
                // A command with nothing to execute is rejected at construction.
                throw new ArgumentNullException("execute");
            }

            this.execute = execute;
            this.canExecute = canExecute;
        }

        #endregion // Constructors

        #region ICommand Members

        public event EventHandler CanExecuteChanged {
            // Handlers are forwarded to CommandManager.RequerySuggested, so WPF re-queries
            // CanExecute on its own triggers. With no predicate the answer never changes, so no
            // handler is attached.
            add {
                if (canExecute != null) {
                    CommandManager.RequerySuggested += value;
                }
            }
            remove {
                if (canExecute != null) {
                    CommandManager.RequerySuggested -= value;
                }
            }
        }

        public void Execute(object parameter) {
            // The command parameter is ignored.
            execute();
        }

        public bool CanExecute(object parameter) {
            return canExecute == null ? true : canExecute();
        }

        #endregion // ICommand Members
    }
}
