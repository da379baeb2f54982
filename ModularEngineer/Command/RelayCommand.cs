/*
 * Adapts caller-supplied delegates to WPF's ICommand, so a command's action and its enabled check
 * come from lambdas.
 */
using System;
using System.Windows.Input;

namespace ModularEngineer.Command;

/// <summary>
/// 通用命令实现
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object> _execute;
    private readonly Predicate<object> _canExecute;

    public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Wraps parameterless delegates and ignores the command parameter; a null canExecute leaves
    /// the command always enabled.
    /// </summary>
    public RelayCommand(Action execute, Func<bool> canExecute = null)
        : this(_ => execute(), _ => canExecute?.Invoke() ?? true)
    {
    }

    public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object parameter) => _execute(parameter);

    public event EventHandler CanExecuteChanged
    {
        // Enablement is rechecked whenever WPF's CommandManager raises RequerySuggested.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
