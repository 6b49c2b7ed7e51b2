/*
 * Command that, after the base can-execute check, logs its parameter as the new value, tracks the
 * analytics key if one is set, and passes the parameter cast to TParam into the action.
 */
using System;
using static LanguageExt.Prelude;
using Serilog;
using Microsoft.AppCenter.Analytics;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Interfaces.UI;
using LanguageExt;

namespace TelvoLia.SDK.UI.Commands
{
    public class ParameteredRelayCommand<TContext, TParam> : LoggableCommandBase<TContext>, System.Windows.Input.ICommand where TContext : IAbstractViewModel
    {
        private readonly Action<TParam> _action;

        public ParameteredRelayCommand(Action<TParam> action, Some<TContext> context, UICommands commandType, LanguageExt.Option<Func<bool>> canExecute = default, LanguageExt.Option<string> analyticKey = default) : base(context, commandType, canExecute, analyticKey)
        {
            // A null action is rejected when the command is built, so Execute never checks for it.
            this._action = action ?? throw new ArgumentNullException("action");

        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            if (!CanExecuteInternal(parameter))
            {
                return;
            }

            this.Log(parameter);

            // The cast throws InvalidCastException for a parameter of another type. It throws
            // NullReferenceException for null when TParam is a value type.
            this._action((TParam)parameter);
        }

        public override void Log(params object[] parameters)
        {
            var context = _context;
            // parameters[0] is the Execute parameter. Calling Log with no arguments throws
            // IndexOutOfRangeException.
            context.Logger?.Information("[UI] executing command: {command}. newValue: {newValue}", this._commandType, parameters[0]);

            this._analyticKey
                .IfSome(a => Analytics.TrackEvent(a, null));
        }
    }
}
