using System;
using System.Windows.Input;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Interfaces.UI;
using LanguageExt;

namespace TelvoLia.SDK.UI.Commands
{
    /// <summary>
    /// RelayCommand's shape with a plain action: the command parameter is not used. The context
    /// (the view model, given as T, Some or Option) must hold a value.
    /// </summary>
    public class ActionCommand<T> : LoggableCommandBase<T>, ICommand where T : IAbstractViewModel
    {
        private readonly Action _action;

        public ActionCommand(Action action, Option<T> context, UICommands commandType = default, Option<Func<bool>> canExecute = default, Option<string> analyticKey = default) : base(new Some<T>((T)context), commandType, canExecute, analyticKey)
        {
            this._action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            if (!CanExecuteInternal(parameter))
            {
                return;
            }

            this.Log();
            this._action();
        }
    }
}
