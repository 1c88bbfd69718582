/*
 * Wraps a delegate as a WPF command that can always run and passes the parameter straight through;
 * CanExecuteChanged ignores subscribers and never fires.
 */
using System;
using System.Windows.Input;

namespace PetCompanion.Wpf.Companion;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    public RelayCommand(Action<object?> execute) => _execute = execute;
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _execute(parameter);
    public event EventHandler? CanExecuteChanged { add { } remove { } }
}
