using System.Windows.Input;
using PelteLix.Services;

namespace PelteLix.ViewModels;

/// <summary>ICommand over a plain or an async action, with an optional can-execute check.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Func<Task> _run;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(() => { execute(); return Task.CompletedTask; }, canExecute) { }

    public RelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _run = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <summary>Awaits an async action without blocking the UI; an exception is logged, not lost.</summary>
    public async void Execute(object? parameter)
    {
        try { await _run(); }
        catch (Exception ex) { Logger.Error("command failed", ex); }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
