/*
 * Wraps an Action as an ICommand that can always run; CanExecuteChanged ignores subscribers, and a
 * null action does nothing.
 */
using System;
using System.Windows.Input;

namespace Sofa.Core.Util
{
    /// <summary>A command that always runs the given action.</summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute) { _execute = execute; }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) { return true; }

        public void Execute(object parameter) { _execute?.Invoke(); }
    }
}
