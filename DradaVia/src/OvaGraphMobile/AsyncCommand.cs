/*
 * Wraps an async delegate as an ICommand that reports itself unavailable while a run is in
 * progress. Execute sets IsRunning around the awaited action, and each assignment raises
 * CanExecuteChanged.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using DradaVia.Utils;

namespace DradaVia.OvaGraphMobile
{
    public class AsyncCommand : ICommand
    {
        private readonly Func<object, Task> asyncAction;

        public event EventHandler CanExecuteChanged;

        private bool isRunning;
        public bool IsRunning
        {
            get { return isRunning; }
            set
            {
                isRunning = value;
                // Raised on every assignment, even an unchanged one, so bound controls re-query
                // CanExecute.
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public AsyncCommand(Func<object, Task> asyncAction)
        {
            this.asyncAction = asyncAction;
        }

        /// <summary>
        /// Only the running flag gates execution; the parameter is ignored here.
        /// </summary>
        public bool CanExecute(object parameter) => !isRunning;

        /// <summary>
        /// Being async void, the caller cannot await this or observe failures, so exceptions are
        /// caught and passed to AppDebug.Exception instead of propagating.
        /// </summary>
        public async void Execute(object parameter)
        {
            // Set before awaiting so bound controls disable while the action runs.
            IsRunning = true;
            try
            {
                await asyncAction(parameter);
            }
            catch (Exception ex)
            {
                AppDebug.Exception(ex);
            }
            finally
            {
                // Resetting in finally makes the command executable again even when the action
                // throws.
                IsRunning = false;
            }
        }
    }
}
