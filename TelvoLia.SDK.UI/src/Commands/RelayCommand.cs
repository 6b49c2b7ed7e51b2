/*
 * Command that, once the base can-execute check passes, logs through the base Log and runs its
 * action with the parameter cast to T.
 */
using Microsoft.AppCenter.Analytics;
using System;
using System.Windows.Input;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Interfaces.UI;
using LanguageExt;

namespace TelvoLia.SDK.UI.Commands
{
    public class RelayCommand<T> : LoggableCommandBase<T>, ICommand where T : IAbstractViewModel
    {
        private readonly Action<T> _action;

        public RelayCommand(Action<T> action, Some<T> context, UICommands commandType, Option<Func<bool>> canExecute = default, Option<string> analyticKey = default) : base(context, commandType, canExecute, analyticKey)
        {
            this._action = action ?? throw new ArgumentNullException("action"); ;

        }

        public event EventHandler CanExecuteChanged;
        public void Execute(object parameter)
        {
            if (!CanExecuteInternal(parameter))
            {
                return;
            }

            this.Log();
            // The parameter is cast, not the stored context. A parameter of another type throws
            // InvalidCastException.
            this._action((T)parameter);
        }
    }
}
