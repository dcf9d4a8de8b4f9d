/*
 * Adapts a parameterless Action to ICommand: CanExecute always reports true, and Execute ignores
 * its parameter and invokes the action on the calling thread.
 */
using System;
using System.Windows.Input;

namespace HeadExtension.Core.Services
{
    public class ActionCommand : ICommand
    {
        private readonly Action _action;

        public ActionCommand(Action action)
        {
            _action = action;
        }
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _action();
        }
    }
}
