/*
 * Represents one published dashboard from a ReportTO, both in lists and on the dashboard page.
 * ViewCommand opens the page with this instance when the device is online and shows an offline
 * notification otherwise. When the browser reports DashboardBrowserInitialized, Address is set to
 * the dashboard's run URL. Setting Address to the native exit address publishes
 * NavigateToDashboardsRequested. Searchable properties are collected into FoundProperties by the
 * inherited initializer at the end of construction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using Autofac;
using LanguageExt;
using Serilog;
using TelvoLia.Common.Attributes;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Dashboards;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.UI.Dashboards;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Converters;

namespace TelvoLia.SDK.UI.ViewModels.Dashboards;

public class DashboardViewModel : ViewModelBase, IDashboardViewModel {
  private string _address;
  private readonly string _url;
  private bool _isBackButtonVisible;

  public DashboardViewModel(IEventBus            eventBus,
                            IUserContext         userContext,
                            IApiGW               apiGW,
                            IInteropService      interopService,
                            IRootFrameNavigationService navigationService,
                            ILogger              logger,
                            ReportTO             model)
    : base(eventBus, userContext, logger) {
    FoundProperties = new Dictionary<string, string>();
    Model    = model;
    // HashId reads Model, so Model must be assigned before this line. A server URL S and hash id h
    // give S/dashboards/run/h?platform=native.
    _url     = apiGW.ServerUrl + "/dashboards/run/" + HashId + "?platform=native";
    ViewCommand = new ActionCommand<IDashboardViewModel>(delegate {
                                                           // Connectivity is checked each time the command
                                                           // runs, not when it is created.
                                                           if (!interopService.GetInternetConnectionState()) {
                                                             NegativeNotification(NotificationTypes.ActionNotAvailableOffline);
                                                           } else {
                                                             // The page is resolved with this instance as its
                                                             // typed view model parameter, so it binds to this
                                                             // dashboard.
                                                             navigationService.NavigateTo<IDashboardPage>([TypedParameter.From((IDashboardViewModel)this)]);
                                                           }
                                                         },
                                                         new Some<IDashboardViewModel>(this),
                                                         UICommands.ViewDashboard,
                                                         default(Option<Func<bool>>),
                                                         default(Option<string>));
    // The handler does not inspect the event, so every DashboardBrowserInitialized published while
    // the subscription lasts resets Address to this dashboard's URL. The subscription is scoped to
    // UserContext.
    EventBus.Subscribe<DashboardBrowserInitialized>(delegate(DashboardBrowserInitialized @event) {
                                                      Address = new Uri(_url);
                                                    },
                                                    SubscriptionLifetime.Scoped,
                                                    UserContext);
    IsBackButtonVisible = false;
    // This runs last so that FoundProperties and Model are already set when the base initializer
    // reads them.
    InitSearchablePropertiesDictionary();
  }

  /// <summary>
  /// The converter is static and shared by every instance, and it is used only for
  /// LocalizedPublished.
  /// </summary>
  private static readonly DateTimeOffsetToShortDateConverter _dateTimeOffsetToShortDateConverter = new();

  /// <summary>Dashboard model, base for all dynamic properties of this instance.</summary>
  public ReportTO Model { get; }

  /// <inheritdoc />
  [Searchable(false)]
  public string Name => Model.Name;

  public override string AutomationId => "dashboardHashId_" + HashId;

  /// <inheritdoc />
  public DateTimeOffset Published => Model.Publishing.PublishingDate;

  /// <inheritdoc />
  public ICommand ViewCommand { get; }

  /// <inheritdoc />
  public string HashId => Model.HashId;

  /// <inheritdoc />
  public Uri Address {
    // Each read builds a new Uri from the stored string, and a null or empty value reads as null.
    get => string.IsNullOrEmpty(_address) ? null : new Uri(_address);
    set {
      // A null value clears the stored address, and PropertyChanged is raised before the exit
      // check.
      _address = value?.ToString();
      OnPropertyChanged();
      // This is a suffix test on the whole string. An address ending in
      // /dashboards/run/native.exit triggers navigation, but the same path followed by "?x=1" does
      // not.
      if (_address?.EndsWith("/dashboards/run/native.exit") ?? false) {
        EventBus.Publish(new NavigateToDashboardsRequested());
      }
    }
  }

  /// <inheritdoc />
  [Searchable(false)]
  public string Author => Model.Author?.Name;

  /// <inheritdoc />
  public bool IsBackButtonVisible {
    // Set to false in the constructor, and changed only through the setter, which raises
    // PropertyChanged.
    get => _isBackButtonVisible;
    set {
      _isBackButtonVisible = value;
      OnPropertyChanged();
    }
  }

  /// <inheritdoc />
  [Searchable(false)]
  public string LocalizedPublished => (string)_dateTimeOffsetToShortDateConverter.Convert(Published, typeof(string), null, null);

  /// <inheritdoc />
  protected override ILogger CreateLogger(ILogger parentLogger) => Logger = parentLogger;

  /// <summary>
  /// Created in the constructor before the initializer runs, and the reference never changes
  /// afterward.
  /// </summary>
  public IDictionary<string, string> FoundProperties { get; }

  /// <summary>
  /// Passes this instance's dictionary to the inherited overload, so calling it again targets the
  /// same dictionary.
  /// </summary>
  public void InitSearchablePropertiesDictionary() {
    InitSearchablePropertiesDictionary(FoundProperties);
  }
}
