/*
 * Wraps one CustomLinkInfo as a bindable label and URL, plus a command that opens the link through
 * the shell.
 */
using System.Windows.Input;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.Commands;
using LanguageExt;

namespace TelvoLia.SDK.UI.ViewModels
{
    public class CustomLinkViewModel : AbstractViewModel, ICustomLinkViewModel
    {
        private readonly string _label;
        private readonly string _url;

        public CustomLinkViewModel(IEventBus eventBus, CustomLinkInfo customLinkInfo) : base(eventBus)
        {
            _label = customLinkInfo.Label;
            _url = customLinkInfo.Url;

            // The command gets this view model as its parameter and calls
            // StartProcessUsingShellExecute on it, tagged with UICommands.CustomLink.
            OpenLinkCommand = new ParameteredRelayCommand<ICustomLinkViewModel, string>(a => a.StartProcessUsingShellExecute(), this, UICommands.CustomLink);
        }

        public string Label => _label;
        public string Url => _url;
        public ICommand OpenLinkCommand { get; }
    }
}
