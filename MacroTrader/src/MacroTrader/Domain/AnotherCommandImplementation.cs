/*
 * Wraps a delegate as a WPF ICommand. Execute and CanExecute forward the parameter to the stored
 * delegates, and the enabled state is re-queried through WPF's global CommandManager, not through
 * an event raised by each instance.
 */
using System;
using System.Windows.Input;

namespace MacroTrader.Domain
{
    public class AnotherCommandImplementation : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public AnotherCommandImplementation(Action<object> execute)
            : this(execute, null)
        {
        }

        public AnotherCommandImplementation(Action<object> execute, Func<object, bool> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            // A null canExecute becomes a predicate that returns true, so the command is always
            // enabled and CanExecute never hits a null delegate.
            _canExecute = canExecute ?? (x => true);
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        /// <summary>
        /// Handlers are attached to the static CommandManager.RequerySuggested event, so they fire
        /// whenever WPF re-queries all commands.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Invalidating requery makes WPF re-evaluate CanExecute on every bound command, not only
        /// on this one.
        /// </summary>
        public void Refresh()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
