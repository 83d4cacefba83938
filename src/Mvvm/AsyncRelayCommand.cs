using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SolnoMex.Mvvm
{
    /// <summary>
    /// <see cref="ICommand"/> wrapper allégé autour d'un lambda async.
    /// Utilisé pour les actions UI ponctuelles (refresh mods, etc.) qui
    /// n'ont pas besoin de paramètres. Pas de gestion fine "is running",
    /// -- on protège juste contre les double-clics rapides via un flag.
    /// </summary>
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool>? _canExecute;
        private bool _isRunning;

        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// A click while the task is still running is refused here, so a quick double click can
        /// never start _execute twice.
        /// </summary>
        public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke() ?? true);

        /// <summary>
        /// This is async void, so an exception from _execute reaches the dispatcher, but only after
        /// finally has cleared the flag.
        /// </summary>
        public async void Execute(object? parameter)
        {
            // The flag is set before the first await, so a click that lands while the task is
            // pending already sees CanExecute false.
            _isRunning = true;
            // Asks WPF to re-query CanExecute so bound buttons grey out now, not at the next input
            // event.
            CommandManager.InvalidateRequerySuggested();
            try { await _execute(); }
            finally
            {
                _isRunning = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Change notification comes from CommandManager's global requery, not from this instance,
        /// so every command re-evaluates together.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
