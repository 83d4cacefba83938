/*
 * Holds two synchronous command wrappers, one that ignores the parameter and one that passes it as
 * T. Neither tracks whether it is running, and CanExecute is true when no predicate is given. Both
 * hook CanExecuteChanged to CommandManager.RequerySuggested, so CanExecute is asked again whenever
 * WPF requeries, not when the predicate's inputs change.
 */
using System;
using System.Windows.Input;

namespace SolnoMex.Mvvm
{
    /// <summary>
    /// <see cref="ICommand"/> around a plain action; CanExecuteChanged follows CommandManager's
    /// global requery, like <see cref="AsyncRelayCommand"/>.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute();

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }

    /// <summary>
    /// The same with the command parameter handed to the action.
    /// </summary>
    public sealed class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T?, bool>? _canExecute;

        public RelayCommand(Action<T> execute, Func<T?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke((T?)parameter) ?? true;

        /// <summary>
        /// When T is a reference type, a null parameter reaches the action as null. When T is a
        /// value type, the unboxing cast throws.
        /// </summary>
        public void Execute(object? parameter) => _execute((T)parameter!);

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
