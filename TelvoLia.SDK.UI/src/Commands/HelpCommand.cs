/*
 * Command that, once the optional can-execute callback allows it, logs the command type with the
 * help page address and then opens that address through the shell.
 */
using System;
using System.Windows.Input;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.UI.Commands
{
    public class HelpCommand<TContext> : LoggableCommandBase<TContext>, ICommand where TContext : IAbstractViewModel
    {
        public event EventHandler CanExecuteChanged;

        public HelpCommand(TContext context, LanguageExt.Option<Func<bool>> canExecute = default, LanguageExt.Option<string> analyticKey = default) : base(context, UICommands.Help, canExecute, analyticKey)
        {
        }

        public void Execute(object parameter)
        {
            // A callback that returns false makes Execute do nothing. With no callback, Execute
            // goes ahead.
            if (!CanExecuteInternal(parameter))
            {
                return;
            }

            Log();

            var url = "https://help.example/hc/latest/windows-desktop-guide";

            url.StartProcessUsingShellExecute();
        }

        public override void Log(params object[] parameters)
        {
            var context = _context;

            const string url = "https://help.example/hc/latest/windows-desktop-guide";

            context.Logger?.Information("[UI] executing command: {command}. url: {url}", _commandType, url);
        }
    }
}
