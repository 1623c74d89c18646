// Stand-in for Microsoft.Practices.Prism (not served here): CompositeCommand and DelegateCommand<T>.
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Microsoft.Practices.Prism.Commands
{
    /// <summary>Executes every registered command.</summary>
    public class CompositeCommand : ICommand
    {
        private readonly List<ICommand> _commands = new List<ICommand>();

        /// <summary>
        /// Handlers are discarded, so CanExecuteChanged never fires here, unlike Prism, which
        /// raises it when registered commands change.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public void RegisterCommand(ICommand command)
        {
            lock (_commands)
            {
                _commands.Add(command);
            }
        }

        public void UnregisterCommand(ICommand command)
        {
            lock (_commands)
            {
                _commands.Remove(command);
            }
        }

        public bool CanExecute(object parameter)
        {
            // With no registered commands this gives true, unlike Prism's CompositeCommand, which
            // gives false.
            return Registered().TrueForAll(c => c.CanExecute(parameter));
        }

        public void Execute(object parameter)
        {
            Registered().ForEach(c => c.Execute(parameter));
        }

        private List<ICommand> Registered()
        {
            lock (_commands)
            {
                return new List<ICommand>(_commands);
            }
        }
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute((T)parameter);
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }
}
