/*
 * Base for the UI commands. It holds the view model whose logger records each executed command,
 * the command type, an optional analytics key and an optional can-execute callback. Subclasses
 * call CanExecuteInternal first and Log before running their action.
 */
using Microsoft.AppCenter.Analytics;
using System;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Interfaces.UI;
using LanguageExt;

namespace TelvoLia.SDK.UI.Commands
{
    public abstract class LoggableCommandBase<T> where T : IAbstractViewModel
    {
        protected readonly UICommands _commandType;
        protected readonly T _context;
        protected readonly Option<string> _analyticKey;
        private readonly Option<Func<bool>> _canExecute;

        /// <summary>
        /// Some&lt;T&gt; does not accept null, so every command has a context.
        /// </summary>
        public LoggableCommandBase(Some<T> context, UICommands commandType, Option<Func<bool>> canExecute, Option<string> analyticKey)
        {
            this._context = context;
            this._commandType = commandType;
            this._analyticKey = analyticKey;
            this._canExecute = canExecute;

        }

        public virtual void Log(params object[] parameters)
        {
            var context = this._context;
            context.Logger?.Information("[UI] executing command: {command}", this._commandType);

            this._analyticKey
                .IfSome(a => Analytics.TrackEvent(a, null));
        }

        protected bool CanExecuteInternal(object parameter)
        {
            // A missing callback counts as executable. When one is present, it is invoked on every
            // check.
            return this._canExecute.Match(canExecute => canExecute.Invoke(), () => true);
        }

        /// <summary>
        /// This always reports true. The callback is consulted only inside Execute, through
        /// CanExecuteInternal.
        /// </summary>
        public bool CanExecute(object parameter) => true;

    }
}
