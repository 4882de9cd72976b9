/*
 * Adapts a parameterless action and an optional predicate to WPF's ICommand so views can bind to
 * them.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace AddressableStrings.SensorCore
{
    public class DelegateCommand : ICommand
    {
        private Action CommandAction { get; set; }
        private Predicate<object> CanExecutePred { get; set; }

        public DelegateCommand(Action action, Predicate<object> canExecute)
        {
            CommandAction = action;
            CanExecutePred = canExecute;
        }

        /// <summary>
        /// Execute ignores the command parameter; only CanExecute passes it to the predicate, and a
        /// null predicate keeps the command disabled.
        /// </summary>
        public void Execute(object parameter) { CommandAction(); }
        public bool CanExecute(object parameter)
        {
            return CanExecutePred != null && CanExecutePred(parameter);
        }
        /// <summary>
        /// Each handler joins both WPF's RequerySuggested, raised when the framework re-checks
        /// commands, and a private event that OnCanExecuteChanged raises for this command alone.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
                _canExecuteChangedInternal += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
                _canExecuteChangedInternal -= value;
            }
        }

        public void OnCanExecuteChanged()
        {
            EventHandler handler = _canExecuteChangedInternal;
            handler?.Invoke(this, EventArgs.Empty);
        }

        private event EventHandler _canExecuteChangedInternal;
    }
}
