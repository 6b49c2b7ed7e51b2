/*
 * Holds the search phrase for the current context, and each assignment raises property-changed
 * through the AbstractViewModel base so that bindings refresh.
 */
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.UI.ViewModels;

namespace TelvoLia.SDK.UI.Services
{
    public class SearchService : AbstractViewModel, ISearchService
    {
        public SearchService(IEventBus eventBus)
            : base(eventBus)
        {
        }

        public string ContextSearchPhrase
        {
            get => _contextSearchPhrase;
            set
            {
                _contextSearchPhrase = value;
                // The notification is raised even when the new value equals the old one.
                OnPropertyChanged(nameof(ContextSearchPhrase));
            }
        }

        private string _contextSearchPhrase;
    }
}
