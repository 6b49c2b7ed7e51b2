/*
 * Base view model whose constructor builds a per-type cache of properties marked with
 * SearchableAttribute, creates its logger, and subscribes to language, global-cancellation,
 * notification-area and nav-pane events for the given lifetime scope. Branding writes a logo and a
 * set of brand-colored brushes into the application-wide resources, then reloads the shared
 * Images.xaml dictionary so it sees the new brush values. The notification helpers only publish
 * requests on the event bus, and the UIInvoke family marshals work onto the WPF dispatcher. Search
 * and InitSearchablePropertiesDictionary both read the static reflection cache, which is shared by
 * every instance of a concrete type.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanguageExt;
using Serilog;
using TelvoLia.Common;
using TelvoLia.Common.Attributes;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.ViewModels.CommonDialogs;
using TelvoLia.SDK.UI.Views.Dialogs;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels
{
    public abstract class ContextlessViewModelBase : AbstractViewModel, IContextlessViewModelBase
    {
        private ImageSource _logoImage;
        private bool _hasVisibleNotifications;
        private bool _navpaneExpanded;

        /// <summary>
        /// Called from the base constructor with a logger already scoped to the concrete type, so
        /// an override runs before the derived constructor body and sees constructor-assigned
        /// fields still at their defaults.
        /// </summary>
        protected abstract ILogger CreateLogger(ILogger parentLogger);

        public IFeatureConfig FeatureConfig { get; }

        /// <summary>
        /// Relative pack URI of this assembly's Brushes.xaml, which Branding loads again to restore
        /// the default brush values.
        /// </summary>
        private readonly Uri _brushesUri = new Uri("/TelvoLia.SDK.UI;component/Brushes.xaml", UriKind.Relative);

        public ContextlessViewModelBase(IEventBus eventBus, ILogger parrentLogger, ILifetimeScope lifetimeScope) : base(eventBus)
        {
            // Runs first so the searchable-property map for the concrete type exists before any
            // Search call; it is built once per type and reused by later instances.
            CreateSearchablePropertyInfoCache(GetType());
            FeatureConfig = new FeatureConfig();
            Logger = CreateLogger(parrentLogger.ForContext(GetType()));
            // Every handler is bound to lifetimeScope with scoped lifetime; a language change
            // calls InvalidateAll, and the notification-area and nav-pane events copy their flags
            // into the bindable properties below.
            eventBus.Subscribe<LanguageChanged>(@event => InvalidateAll(), SubscriptionLifetime.Scoped, lifetimeScope)
                .Subscribe<GlobalCancellationRequested>(OnGlobalCancellationRequested, SubscriptionLifetime.Scoped, lifetimeScope)
                .Subscribe<NotificationAreaStateChanged>(@event => HasVisibleNotifications = @event.HasNotifications, SubscriptionLifetime.Scoped, lifetimeScope)
                .Subscribe<NavPaneExpandedStateChanged>(@event => NavpaneExpanded = @event.IsExpanded, SubscriptionLifetime.Scoped, lifetimeScope);
        }

        public ImageSource LogoImage
        {
            get => _logoImage;
            set
            {
                _logoImage = value;
                OnPropertyChanged(nameof(LogoImage));
            }
        }

        public bool HasVisibleNotifications
        {
            get => _hasVisibleNotifications;
            set {
                _hasVisibleNotifications = value;
                OnPropertyChanged(nameof(HasVisibleNotifications));
            }
        }

        public bool NavpaneExpanded
        {
            get => _navpaneExpanded;
            set
            {
                _navpaneExpanded = value;
                OnPropertyChanged(nameof(NavpaneExpanded));
            }
        }

        public void Branding(IBrandingManager brandingManager, string color = null)
        {
            // Without logo bytes, the application-level LogoDrawingImage resource is used;
            // FindResource throws if the key is absent, and the as-cast leaves LogoImage null if
            // the resource is not a DrawingImage.
            if (brandingManager.LogoImage == null)
            {
                var sourceDrawingImage = Application.Current.FindResource("LogoDrawingImage") as DrawingImage;
                LogoImage = sourceDrawingImage;
            }
            else
            {
                // The bitmap is built on the dispatcher thread; OnLoad makes EndInit read the
                // whole stream, which is required because the using block disposes the
                // MemoryStream right afterwards.
                UIInvoke(() =>
                {
                    using (var reader = new MemoryStream(brandingManager.LogoImage))
                    {
                        var src = new BitmapImage();
                        src.BeginInit();
                        src.StreamSource = reader;
                        src.CacheOption = BitmapCacheOption.OnLoad;
                        src.EndInit();

                        LogoImage = src;
                    }
                });
            }

            // With the default color, every entry of Brushes.xaml is copied back into
            // Application.Current.Resources, overwriting any branded values written by an earlier
            // call.
            if (brandingManager.IsDefaultColor)
            {
                var brushesDict = Application.LoadComponent(_brushesUri) as ResourceDictionary;
                foreach (var item in brushesDict)
                {
                    var brush = (DictionaryEntry)item;
                    Application.Current.Resources[brush.Key] = brush.Value;
                }
            }
            else
            {
                // A non-empty color argument takes precedence over brandingManager.AppColor;
                // either string goes through ColorConverter, which throws when it cannot parse it.
                var color2 = string.IsNullOrEmpty(color) ? (Color)ColorConverter.ConvertFromString(brandingManager.AppColor) : (Color)ColorConverter.ConvertFromString(color);
                // 0x33 is alpha 51 of 255, about 20% opacity.
                var lightColorAlpha = (byte)0x33;

                Application.Current.Resources["BrandedAppColor"] = new SolidColorBrush(color2);
                Application.Current.Resources["BrandedLightAppColor"] = new SolidColorBrush(Color.FromArgb(lightColorAlpha, color2.R, color2.G, color2.B));
                // Each percentage variant keeps the RGB of the brand color and changes only alpha;
                // for example 0xff * 0.40 = 102, so Branded40PercentAppColor is the brand color at
                // alpha 102.
                Application.Current.Resources["Branded8PercentAppColor"] = new SolidColorBrush(Color.FromArgb(Convert.ToByte(0xff * 0.08), color2.R, color2.G, color2.B));
                Application.Current.Resources["Branded10PercentAppColor"] = new SolidColorBrush(Color.FromArgb(Convert.ToByte(0xff * 0.10), color2.R, color2.G, color2.B));
                Application.Current.Resources["Branded16PercentAppColor"] = new SolidColorBrush(Color.FromArgb(Convert.ToByte(0xff * 0.16), color2.R, color2.G, color2.B));
                Application.Current.Resources["Branded20PercentAppColor"] = new SolidColorBrush(Color.FromArgb(Convert.ToByte(0xff * 0.20), color2.R, color2.G, color2.B));
                Application.Current.Resources["Branded40PercentAppColor"] = new SolidColorBrush(Color.FromArgb(Convert.ToByte(0xff * 0.40), color2.R, color2.G, color2.B));
                Application.Current.Resources["Branded60PercentAppColor"] = new SolidColorBrush(Color.FromArgb(Convert.ToByte(0xff * 0.60), color2.R, color2.G, color2.B));

                // Foreground and pressed opacity follow the brand color's lightness: black text
                // and 0.8 on a light color, white text and 0.2 on a dark one.
                if (color2.IsLight)
                {
                    Application.Current.Resources["BrandedForegroundColor"] = new SolidColorBrush(Colors.Black);
                    Application.Current.Resources["BrandedStartFormPressedOpacity"] = 0.8;
                }
                else
                {
                    Application.Current.Resources["BrandedForegroundColor"] = new SolidColorBrush(Colors.White);
                    Application.Current.Resources["BrandedStartFormPressedOpacity"] = 0.2;
                }
            }

            UIInvoke(() =>
            {
                // The Images.xaml merged dictionary is found by its exact pack URI string; when it
                // is not merged, the block below does nothing.
                var imageResourceDictionary = Application.Current.Resources.MergedDictionaries.Find(a => a?.Source?.ToString() == "pack://application:,,,/TelvoLia.SDK.UI;component/Images.xaml");

                imageResourceDictionary.IfSome(a =>
                {
                    // Removing it and adding a new dictionary with the same Source loads its
                    // contents again, after the brush resources above have been replaced.
                    Application.Current.Resources.MergedDictionaries.Remove(a);
                    Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = a.Source });
                });
            });
        }

        /// <summary>
        /// Cancels the current token source if there is one, then asks the event bus to remove this
        /// handler.
        /// </summary>
        protected virtual void OnGlobalCancellationRequested(GlobalCancellationRequested @event)
        {
            CancellationTokenSource?.Cancel();
            EventBus.Unsubscribe<GlobalCancellationRequested>(OnGlobalCancellationRequested);
        }

        /// <summary>
        /// Empty by default and virtual, so derived view models can supply their own value.
        /// </summary>
        public virtual string AutomationId => string.Empty;

        public void ShowNoInternetConnectionDialog()
        {
            // The dialog has a localized title and message, a single OK button, and a callback
            // that completes at once, so closing it starts nothing further.
            new CustomDialog(EventBus, new CustomDialogRequest(
                    ResourceHandler.GetResource<string>("CustomDialog.ErrorTitle"),
                    ResourceHandler.GetResource<string>("InternetConnectionLostErrorMessage"),
                    CustomDialogButtonExtensions.GetOkButton()),
                buttonKind => Task.CompletedTask).ShowDialogEx();
        }

        public void ShowForceLogoutWarningDialog()
        {
            ShowWarningDialog(GetResource("ForceLogoutWarningDialog.Message"), GetResource("ForceLogoutWarningDialog.Title"));
        }

        /// <summary>
        /// The lookup runs synchronously on the dispatcher; a default view that is not a
        /// ListCollectionView yields None instead of throwing.
        /// </summary>
        public Option<ListCollectionView> GetDefaultView(object source)
        {
            return UIInvoke(() => CollectionViewSource.GetDefaultView(source) is ListCollectionView defaultView
                        ? defaultView
                        : Option<ListCollectionView>.None);
        }

        /// <summary>
        /// Static so code without a view model instance can build the dialog; its button callback
        /// does nothing.
        /// </summary>
        public static CustomDialog GetNoInternetDialog(IEventBus eventBus, CustomDialogRequest noInternetDialogRequest)
        {
            return new CustomDialog(eventBus, noInternetDialogRequest, buttonKind => Task.CompletedTask);
        }

        public static CustomDialogRequest GetNoInternetDialogRequest()
        {
            return new CustomDialogRequest(
                ResourceHandler.GetResource<string>("CustomDialog.NoInetTitle"),
                ResourceHandler.GetResource<string>("CustomDialog.NoInetMessage"),
                CustomDialogButtonExtensions.GetOkButton());
        }

        protected void NotifyDeepLinkValidationFailed(DeepLinkValidationFailed deepLinkValidationFailed)
        {
            NegativeNotification(NotificationTypes.DeepLinkValidationFailed);
        }

        /// <summary>
        /// These helpers only publish requests; showing the notification is left to whatever
        /// subscribes to the event.
        /// </summary>
        public void NegativeNotification(NotificationTypes notificationType)
        {
            EventBus.Publish(new NegativeNotificationRequested(notificationType));
        }

        public void PositiveNotification(NotificationTypes notificationType)
        {
            EventBus.Publish(new PositiveNotificationRequested(notificationType));
        }

        /// <summary>
        /// The action, visibility check, dismissal callback and message travel in the event as
        /// given; message defaults to None.
        /// </summary>
        public void PositiveNotificationWithAction(NotificationTypes notificationType, Action action, Func<bool> isActionVisible,
            Option<Action> onNotificationDismissed, Option<string> message = default(Option<string>))
        {
            EventBus.Publish(new PositiveNotificationWithActionRequested(notificationType, action, isActionVisible, onNotificationDismissed, message));
        }

        /// <summary>
        /// Same as PositiveNotificationWithAction, with a ProgressInfo channel added to the event
        /// for the handler to read progress from.
        /// </summary>
        public void PositiveNotificationWithActionAndProgress(NotificationTypes notificationType, Action action, System.Threading.Channels.Channel<ProgressInfo> progressChannel,
            Func<bool> isActionVisible,
            Option<Action> onNotificationDismissed, Option<string> message = default(Option<string>))
        {
            EventBus.Publish(new PositiveNotificationWithActionAndProgressRequested(
                notificationType,
                action,
                isActionVisible,
                onNotificationDismissed,
                message,
                progressChannel));
        }

        /// <summary>
        /// Runs synchronously on the UI dispatcher and does nothing when there is no current
        /// Application or dispatcher.
        /// </summary>
        public void UIInvoke(Action action)
        {
            Application.Current?.Dispatcher?.Invoke(action);
        }

        /// <summary>
        /// Requires Application.Current to be set; the function's result is returned once
        /// Dispatcher.Invoke completes.
        /// </summary>
        public TResult UIInvoke<TResult>(Func<TResult> func)
        {
            return Application.Current.Dispatcher.Invoke(func);
        }

        /// <summary>
        /// Static counterpart of UIInvoke(Action) for callers without an instance.
        /// </summary>
        public static void UIInvokeS(Action action)
        {
            Application.Current?.Dispatcher?.Invoke(action);
        }

        public static TResult UIInvokeS<TResult>(Func<TResult> func)
        {
            return Application.Current.Dispatcher.Invoke(func);
        }

        /// <summary>
        /// Like UIInvoke(Func) but runs at the given dispatcher priority.
        /// </summary>
        public TResult UIInvoke<TResult>(Func<TResult> func, System.Windows.Threading.DispatcherPriority priority)
        {
            return Application.Current.Dispatcher.Invoke(func, priority);
        }

        /// <summary>
        /// Returns the queued operation at once; await it to observe completion.
        /// </summary>
        public System.Windows.Threading.DispatcherOperation UIInvokeAsync(Action action)
        {
            return Application.Current.Dispatcher.InvokeAsync(action);
        }

        public System.Windows.Threading.DispatcherOperation<TResult> UIInvokeAsync<TResult>(Func<TResult> func)
        {
            // Yields null instead of an operation when there is no Application or dispatcher.
            return Application.Current?.Dispatcher?.InvokeAsync(func);
        }

        #region Searchable properties

        /// <summary>
        /// Maps each concrete view model type to its searchable properties by name; only types with
        /// at least one such property get an entry.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, IDictionary<string, System.Reflection.PropertyInfo>> _searchablePropertyInfoCache = new ConcurrentDictionary<Type, IDictionary<string, System.Reflection.PropertyInfo>>();

        private static void CreateSearchablePropertyInfoCache(Type type)
        {
            // Already cached for this type, so reflection is skipped.
            if (_searchablePropertyInfoCache.ContainsKey(type))
            {
                return;
            }

            var properties = type.GetProperties()
                .Filter(propertyInfo => System.Attribute.IsDefined(propertyInfo, typeof(TelvoLia.Common.Attributes.SearchableAttribute)))
                .ToDictionary(propertyInfo => propertyInfo.Name);
            if (properties.Any())
            {
                // AddOrUpdate tolerates two instances of the same type passing the ContainsKey
                // check together; the last writer's map wins, and both maps hold the same
                // properties.
                _searchablePropertyInfoCache.AddOrUpdate(type, properties, (_, _) => properties);
            }
        }

        /// <summary>
        /// Returns true when at least one non-skipped string property contains searchPhrase; a type
        /// with no cache entry returns false and leaves foundDictionary untouched.
        /// </summary>
        public bool Search(string searchPhrase, IDictionary<string, string> foundDictionary)
        {
            var searchProfile = _searchablePropertyInfoCache.Find(a => a.Key == GetType());
            return searchProfile.Match(a =>
            {
                var found = false;
                a.Value.Iter(pi =>
                {
                    var searchable = (SearchableAttribute)(System.Attribute.GetCustomAttribute(pi.Value, typeof(SearchableAttribute)));
                    // Skipped properties are set to null, while unmatched ones keep whatever value
                    // they already had.
                    if (searchable.Skip)
                    {
                        foundDictionary[pi.Value.Name] = null;
                    }
                    else
                    {
                        // Only string values are compared; both sides go through WithoutDiacritics
                        // and then an invariant, case-insensitive Contains, so for example "Hello"
                        // matches the phrase "ELL".
                        if (pi.Value.GetValue(this) is string value
                            && value.WithoutDiacritics.Contains(searchPhrase.WithoutDiacritics, StringComparison.InvariantCultureIgnoreCase))
                        {
                            found = true;
                            foundDictionary[pi.Value.Name] = searchPhrase;
                        }
                    }
                });

                return found;
            },
            () => false);
        }

        /// <summary>
        /// Resets foundDictionary to one empty-string entry per searchable property, so after a
        /// following Search matches hold the phrase, skipped properties hold null and the rest stay
        /// empty; a type without a cache entry ends with an empty dictionary.
        /// </summary>
        protected void InitSearchablePropertiesDictionary(IDictionary<string, string> foundDictionary)
        {
            foundDictionary.Clear();
            _searchablePropertyInfoCache.Find(a => a.Key == GetType()).IfSome(p =>
                p.Value.Iter(pi => foundDictionary[pi.Value.Name] = string.Empty));
        }


        #endregion
    }
}
