/*
 * Presents one selectable-value task filter to the UI by wrapping a GeneralTaskFilter<T>. It
 * narrows the filter's values by a case-insensitive search on their diacritic-stripped text and
 * derives layout hints and selection state from that narrowed list. Toggling a value through the
 * select command, or any property change on a value, publishes TaskFilterParameterChanged on the
 * shared event bus. Because Values is rebuilt from the search string on each read, the counts and
 * styles follow the current search.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Linq;
using System.Windows.Input;
using LanguageExt;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.UI.Commands;

namespace TelvoLia.SDK.UI.ViewModels.Tasks.Filters
{
    public class GeneralTaskFilterViewModel<T> : TaskFilterViewModelBase, IGeneralTaskFilterViewModel<T>
    {
        private readonly GeneralTaskFilter<T> _filter;
        /// <summary>
        /// Read once per closed generic type from the culture of whichever thread first uses the
        /// type, so later culture changes are not picked up.
        /// </summary>
        private static readonly CompareInfo _compareInfo = Thread.CurrentThread.CurrentCulture.CompareInfo;
        private string _searchString;

        public GeneralTaskFilterViewModel(IEventBus eventBus, GeneralTaskFilter<T> filter) : base(eventBus)
        {
            _filter = filter;
            // Any property change on any value, including IsSelected, publishes a
            // parameter-changed event; this class never removes these handlers.
            _filter.Values.Iter(a => a.PropertyChanged += (sender, args) => EventBus.Publish(new TaskFilterParameterChanged()));
            PropertyName = filter.PropertyName;
            PropertyId = filter.PropertyId;
            SelectFilterValueCommand = new ParameteredRelayCommand<IGeneralTaskFilterViewModel<T>, FilterValueViewModelBase>(
                model =>
                {
                    if (model != null)
                    {
                        // Toggles the clicked value and announces SelectedCount, which would
                        // otherwise stay stale in bound views.
                        model.IsSelected = !model.IsSelected;
                        OnPropertyChanged(nameof(SelectedCount));
                        EventBus.Publish(new TaskFilterParameterChanged());
                    }
                },
                this,
                UICommands.FiltersDialogSelectItem);
            // Setting null hides the search field and restores the full value list through the
            // SearchString setter.
            ClearSearchFieldCommand = new ActionCommand<IGeneralTaskFilterViewModel<T>>(() => SearchString = null, this, UICommands.FiltersDialogClearSearchField);
        }

        public ICommand SelectFilterValueCommand { get; }
        public ICommand ClearSearchFieldCommand { get; }

        public override TaskFilterType FilterType
        {
            get { return TaskFilterType.General; }
        }

        public override bool IsEmpty
        {
            get
            {
                // Checks only the values matching the current search, so a selection hidden by the
                // search counts as empty.
                return !Values.Any(a => a.IsSelected);
            }
        }

        public override string Label
        {
            get { return _filter.Label; }
        }

        public IList<IFilterValueViewModel<T>> Values
        {
            get
            {
                // Rebuilt on every read; with a search, keeps values whose stripped display text
                // contains the stripped search text ignoring case, e.g. "ab" matches "xABy".
                return !string.IsNullOrEmpty(SearchString)
                  ? _filter.Values.Filter(a => _compareInfo.IndexOf(a.DisplayValue.WithoutDiacritics, SearchString.WithoutDiacritics, CompareOptions.IgnoreCase) >= 0).Cast<IFilterValueViewModel<T>>().ToList()
                  : _filter.Values.Cast<IFilterValueViewModel<T>>().ToList();
            }
        }

        public bool IsSearchFieldVisible
        {
            get
            {
                return !string.IsNullOrEmpty(SearchString);
            }
        }

        public GeneralTaskFilterUIStyles UIStyle
        {
            get
            {
                // Fewer than 5 values gives Compact, 5 to 11 gives Extended, and 12 or more gives
                // ComboBox; since Values follows the search, typing can switch the style.
                return Values.Count < 5
                  ? GeneralTaskFilterUIStyles.Compact
                  : Values.Count > 4 && Values.Count <= 11 ? GeneralTaskFilterUIStyles.Extended : GeneralTaskFilterUIStyles.ComboBox;
            }
        }

        public int CollapsedRows
        {
            get
            {
                // One row for up to two values, otherwise two rows.
                return Values.Count > 2 ? 2 : 1;
            }
        }

        public int ExpandedRows
        {
            get
            {
                // Two values per row, rounded up: for example, 5 values give (5 + 1) / 2 = 3 rows.
                return (Values.Count + 1) / 2;
            }
        }

        public int SelectedCount
        {
            get
            {
                return Values.Count(a => a.IsSelected);
            }
        }

        public override bool IsMultiSelection
        {
            get
            {
                return Values.Count(a => a.IsSelected) > 1;
            }
        }

        public string SearchString
        {
            get
            {
                return _searchString;
            }
            set
            {
                _searchString = value;
                // Values and the search field's visibility both depend on this string, so both are
                // announced as well.
                OnPropertyChanged(nameof(SearchString));
                OnPropertyChanged(nameof(IsSearchFieldVisible));
                OnPropertyChanged(nameof(Values));
            }
        }
        public override object GetConfiguration()
        {
            // Returns a new list of only the currently matching values, not the whole filter.
            return Values;
        }

        public override void Clear()
        {
            // Deselects across every value of the wrapped filter, including those hidden by the
            // current search.
            _filter.Values.Cast<IFilterValueViewModel<T>>().Filter(a => a.IsSelected).Iter(a => a.IsSelected = false);
        }

        public override bool IsIncludeEmptyValuesSelected
        {
            get { return Values.Any(a => a.IsEmptyValue && a.IsSelected); }
        }
    }
}
