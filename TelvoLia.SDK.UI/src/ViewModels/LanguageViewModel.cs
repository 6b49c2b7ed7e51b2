/*
 * One selectable language entry. Only IsSelected raises a change notification, so later changes to
 * LangId or Name are not announced to bindings.
 */
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.UI.ViewModels
{
    public class LanguageViewModel : AbstractViewModel, ILanguageViewModel
    {
        private bool _isSelected;

        public LanguageViewModel(IEventBus eventBus) : base(eventBus)
        {
        }

        public string LangId { get; set; }

        public string Name { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
}
