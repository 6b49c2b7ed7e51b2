/*
 * Holds the full and recent start-form item lists copied from the parameters at construction. A
 * search phrase filters the default view of Items by title, and commands publish start and cancel
 * requests. Selection is stored on the items: SelectedItem prefers a selected entry in Items over
 * one in RecentItems. The start button is enabled when any selected item is enabled. Form and TD
 * state events make every item in Items and this view model invalidate.
 */
#nullable enable
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using LanguageExt;
using Serilog;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Commands;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels.Forms;

public class StartFormViewModel : ViewModelBase, IStartFormViewModel
{
    public StartFormViewModel(IEventBus eventBus, IUserContext userContext, ILogger logger, StartFromViewModelParameters parameters) : base(eventBus, userContext, logger)
    {
        StartCommand = new ActionCommand<IStartFormViewModel>(OnStartSelectedForm, this, UICommands.StartSelectedForm);
        CancelCommand = new ActionCommand<IStartFormViewModel>(OnCancel, this, UICommands.CancelStartForm);
        // Both lists are filled once here. Nothing else in this class adds or removes items.
        _items.AddRange(parameters.Items);
        _recentItems.AddRange(parameters.RecentItems);
        EventBus
            .Subscribe<FormStateChanged>(OnFormsStateChanged, lifetime: SubscriptionLifetime.Scoped, scope: UserContext)
            .Subscribe<TDStateChanged>(OnTimeEffortsStateChanged, lifetime: SubscriptionLifetime.Scoped, scope: UserContext);
    }

    #region IStartFormViewModel

    private readonly ThreadSafeObservableCollection<IStartFormItemViewModel> _items = new();
    private readonly ThreadSafeObservableCollection<IStartFormItemViewModel> _recentItems = new();

    private void InvalidateItems()
    {
        // Calls InvalidateAll on each entry in Items and then on this view model, so derived
        // values such as IsStartFormButtonEnabled are re-read.
        Items.Iter(item => item.InvalidateAll());
        InvalidateAll();
    }

    public ObservableCollection<IStartFormItemViewModel> Items => _items;
    public ObservableCollection<IStartFormItemViewModel> RecentItems => _recentItems;

    public ICommand StartCommand { get; }

    public ICommand CancelCommand { get; }

    private string? _searchPhrase;
    public string? SearchPhrase
    {
        get => _searchPhrase;
        set
        {
            _searchPhrase = value;
            OnPropertyChanged(nameof(SearchPhrase));
            // RecentItemsVisible depends on the phrase, so it is notified before the view is
            // refiltered.
            OnPropertyChanged(nameof(RecentItemsVisible));

            UpdateFilteringOnView();
        }
    }

    /// <summary>
    /// Example: three recent items and an empty phrase make the row visible, giving a TopRowHeight
    /// of 85. Two recent items, or any typed phrase, hide it and give 60.
    /// </summary>
    public bool RecentItemsVisible => RecentItems.Count >= 3 && SearchPhrase.IsNullOrEmpty();

    public double TopRowHeight => RecentItemsVisible ? 85 : 60;

    public bool IsStartFormButtonEnabled => Items.Any(item => item.IsSelected && item.IsEnabled) || RecentItems.Any(item => item.IsSelected && item.IsEnabled);

    /// <summary>
    /// Items is searched first, and RecentItems only when nothing in Items is selected. The result
    /// is None when neither list has a selected item.
    /// </summary>
    public Option<IStartFormItemViewModel> SelectedItem => Items.Find(item => item.IsSelected)
        .Match(item => Some(item),
            () => RecentItems.Find(item => item.IsSelected));

    #endregion

    private void UpdateFilteringOnView()
    {
        // Does nothing when Items has no default view. The filter is installed only once and reads
        // SearchPhrase each time it runs, so later phrase changes only need the Refresh.
        GetDefaultView(Items).IfSome(view =>
        {
            if (view.IsLiveFiltering == false)
            {
                view.IsLiveFiltering = true;
            }

            if (view.Filter is null)
            {
                view.Filter = new Predicate<object>(obj =>
                {
                    // Matching ignores case, and a null title counts as empty. Example: the phrase
                    // "rep" matches the title "Monthly Report", and an empty phrase matches every
                    // item.
                    return obj is IStartFormItemViewModel formItemViewModel &&
                        (formItemViewModel.Title ?? string.Empty).ToLower().Contains((SearchPhrase ?? string.Empty).ToLower());
                });
            }
            view.Refresh();
        });
    }

    protected override ILogger CreateLogger(ILogger parentLogger)
    {
        // Returns the parent logger unchanged.
        return parentLogger;
    }

    #region EventHandlers

    private void OnStartSelectedForm()
    {
        // Publishes the request without changing any selection. The item's own command is what
        // marks an entry selected.
        EventBus.Publish(new StartSelectedFormRequested());
    }

    private void OnCancel()
    {
        EventBus.Publish(new StartFormCancelRequested());
    }

    private void OnFormsStateChanged(FormStateChanged @event)
    {
        InvalidateItems();
    }

    private void OnTimeEffortsStateChanged(TDStateChanged @event)
    {
        InvalidateItems();
    }

    #endregion EventHandlers
}
