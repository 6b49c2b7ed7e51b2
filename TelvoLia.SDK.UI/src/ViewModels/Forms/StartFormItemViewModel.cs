/*
 * A single entry in the start-form list whose title, form flag, enabled state and disabled message
 * are read from caller-supplied delegates each time they are accessed. When a delegate is absent,
 * a default is used instead. Its command marks the entry selected and then publishes
 * StartSelectedFormRequested. Start runs the supplied start action, if there is one.
 */
#nullable enable
using System;
using System.Windows.Input;
using LanguageExt;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.UI.Commands;

namespace TelvoLia.SDK.UI.ViewModels.Forms;

public class StartFormItemViewModel : AbstractViewModel, IStartFormItemViewModel
{
    private readonly Func<string?>? _getTitle;
    private readonly Func<bool>? _getIsForm;
    private readonly Func<bool>? _getIsEnabled;
    private readonly Func<string?>? _getDisabledMessage;
    private readonly Action? _start;
    private bool _isSelected;

    /// <summary>
    /// Only getTitle and getIsForm are required positionally, and both may still be null. The other
    /// delegates and the start action are optional.
    /// </summary>
    public StartFormItemViewModel(IEventBus eventBus, long id, Func<string?>? getTitle, Func<bool>? getIsForm, Func<bool>? getIsEnabled = null, Func<string?>? getDisabledMessage = null, Action? start = null) : base(eventBus)
    {
        Id = id;
        _getTitle = getTitle;
        _getIsForm = getIsForm;
        _getIsEnabled = getIsEnabled;
        _getDisabledMessage = getDisabledMessage;
        _start = start;
        StartFormCommand = new ActionCommand<IStartFormItemViewModel>(() =>
        {
            // Selection is set before the request is published, so anything that looks up the
            // selected item while handling the request finds this one.
            IsSelected = true;
            EventBus.Publish(new StartSelectedFormRequested());
        }, this, UICommands.StartSelectedForm);
    }

    #region IStartFormItemViewModel

    /// <summary>
    /// Title is null when no title delegate was given.
    /// </summary>
    public string? Title => _getTitle?.Invoke();
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }
    /// <summary>
    /// Without its delegate, an item reports IsForm false, IsEnabled true and an empty
    /// DisabledMessage.
    /// </summary>
    public bool IsForm => _getIsForm?.Invoke() ?? false;
    public ICommand StartFormCommand { get; }
    public long Id { get; }
    public bool IsEnabled => _getIsEnabled?.Invoke() ?? true;
    public string DisabledMessage => _getDisabledMessage?.Invoke() ?? string.Empty;

    public void Start()
    {
        // Does nothing when no start action was supplied.
        _start?.Invoke();
    }

    #endregion IStartFormItemViewModel
}
