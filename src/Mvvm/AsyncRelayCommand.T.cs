/*
 * Wraps an async lambda as a command that reports itself not executable while a run is in
 * progress. It asks WPF to requery CanExecute at start and at finish, so bound buttons disable and
 * then re-enable.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SolnoMex.Mvvm
{
    /// <summary>
    /// <see cref="AsyncRelayCommand"/> with the command parameter handed to the lambda (a row's
    /// server, for example); the same double-click guard applies.
    /// </summary>
    public sealed class AsyncRelayCommand<T> : ICommand
    {
        private readonly Func<T?, Task> _execute;
        private readonly Func<T?, bool>? _canExecute;
        private bool _isRunning;

        public AsyncRelayCommand(Func<T?, Task> execute, Func<T?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// The parameter is cast to T?, so a parameter of an unrelated type throws
        /// InvalidCastException.
        /// </summary>
        public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke((T?)parameter) ?? true);

        public async void Execute(object? parameter)
        {
            _isRunning = true;
            CommandManager.InvalidateRequerySuggested();
            try { await _execute((T?)parameter); }
            finally
            {
                _isRunning = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
