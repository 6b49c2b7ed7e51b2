/*
 * Offers the localization language list for picking, sorted by name and filtered by a search
 * string. Selecting an entry leaves it the only selected one in the list and publishes
 * LanguageChanging with its id. The constructor does this once for the system language. Clearing
 * the search resets the filter and hides the clear button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using LanguageExt;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Localization;
using TelvoLia.SDK.DTO.Extensions;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels
{
    public class LanguagesViewModel : AbstractViewModel, ILanguagesViewModel
    {
        private ILanguageViewModel _selectedLanguage;
        private string _searchString;
        private readonly List<LanguageViewModel> _languages;

        public LanguagesViewModel(IEventBus eventBus) : base(eventBus)
        {
            // The initial flags come from IsDefault and are overwritten below when the system
            // language is found in the list.
            _languages = Localization.Localization.Languages.Select(a =>
                new LanguageViewModel(eventBus)
                {
                    LangId = a.LangId,
                    Name = a.Name,
                    IsSelected = a.IsDefault,
                }).OrderBy(a => a.Name).ToList();

            // List.Find returns null when the system language is absent, and the setter ignores
            // null, so the IsDefault flags then stay as they are.
            SelectedLanguage = _languages.Find(a => a.LangId == Localization.Localization.SystemLanguage.LangId);

            SelectLanguageCommand = new ParameteredRelayCommand<ILanguagesViewModel, ILanguageViewModel>(p =>
            {
                SelectedLanguage = p;
            }, this, UICommands.LanguageChooserUserControlSelectLanguageCommand);

            ClearSearchFieldCommand = new ActionCommand<ILanguagesViewModel>(() =>
            {
                SearchString = null;
            }, Some((ILanguagesViewModel)this), UICommands.LanguageChooserUserControlClearSearchFieldCommand);
        }

        public ICommand SelectLanguageCommand { get; }

        public ICommand ClearSearchFieldCommand { get; }

        public bool IsClearButtonVisible => !string.IsNullOrEmpty(SearchString);

        public bool IsMultilingualAvailable => true;

        public IEnumerable<ILanguageViewModel> Languages =>
            string.IsNullOrEmpty(_searchString)
                ? _languages
                : _languages.Filter(a =>
                        a.Name.WithoutDiacritics.IndexOf(_searchString.WithoutDiacritics, StringComparison.InvariantCultureIgnoreCase) >= 0);

        public string SearchString
        {
            get => _searchString;
            set
            {
                // IsClearButtonVisible and Languages are derived from the search string, so
                // bindings must be told they changed too.
                _searchString = value;
                OnPropertyChanged(nameof(SearchString));

                OnPropertyChanged(nameof(IsClearButtonVisible));

                OnPropertyChanged(nameof(Languages));
            }
        }

        public ILanguageViewModel SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                if (value == null) return;
                _selectedLanguage = value;

                // Clearing every entry first keeps at most one listed entry flagged as selected.
                _languages.ForEach(a => a.IsSelected = false);
                _selectedLanguage.IsSelected = true;

                OnPropertyChanged(nameof(SelectedLanguage));

                EventBus.Publish(new LanguageChanging(_selectedLanguage.LangId));
            }
        }
    }
}
