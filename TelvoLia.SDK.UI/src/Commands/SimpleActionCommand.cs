/*
 * Minimal command that runs a parameterless action on every Execute, ignores the parameter and
 * always reports that it can execute. A null action is rejected when the command is built.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace TelvoLia.SDK.UI.Commands
{
    public class SimpleActionCommand : ICommand
    {
        private readonly Action _action;

        public SimpleActionCommand(Action action) => _action = action ?? throw new ArgumentNullException(nameof(action));

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter)
        {
            _action?.Invoke();
        }
    }
}
