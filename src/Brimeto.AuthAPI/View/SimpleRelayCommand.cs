/*
 * ICommand that passes the command parameter to a stored delegate and can always be executed.
 */
using System;
using System.Windows.Input;

namespace Brimeto.AuthAPI.View
{
    public class SimpleRelayCommand : ICommand
    {
        private readonly Action<object> _action;

        public SimpleRelayCommand(Action<object> action)
        {
            _action = action;
        }

        #region ICommand Members

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// The event is never raised and handlers are not kept, because CanExecute always returns
        /// true and never changes.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// If the command was created with a null action, this call throws.
        /// </summary>
        public void Execute(object parameter)
        {
            _action(parameter);
        }

        #endregion
    }
}
