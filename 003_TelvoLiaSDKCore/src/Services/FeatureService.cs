using LanguageExt;
using Newtonsoft.Json;
using Serilog;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services.Feature;

namespace TelvoLia.SDK.Core.Services;

public class FeatureService(IDataLayer dataLayer, IApiGW apiGW, ILogger logger) : IFeatureService
{
    private AppFeatures[] _features = [];
    private readonly Dictionary<AppFeatures, AppFeature> _preconfiguredFeatures = new()
    {
        [AppFeatures.ChatTranslation] = new AppFeature(AppFeatures.ChatTranslation, AppFeatureState.WrongState, false),
        [AppFeatures.MobileNotifications] = new AppFeature(AppFeatures.MobileNotifications, AppFeatureState.WrongState, false),
        [AppFeatures.BulkActions] = new AppFeature(AppFeatures.BulkActions, AppFeatureState.WrongState, false),
        [AppFeatures.OnlineNotesAmendingPastGraph] = new AppFeature(AppFeatures.OnlineNotesAmendingPastGraph, AppFeatureState.WrongState, false),

        [AppFeatures.OnlineRecordAmending] = new AppFeature(AppFeatures.OnlineRecordAmending, AppFeatureState.Available, false),
        [AppFeatures.OfflineRecordAmending] = new AppFeature(AppFeatures.OfflineRecordAmending, AppFeatureState.Available, false),
        [AppFeatures.MultiTenancy] = new AppFeature(AppFeatures.MultiTenancy, AppFeatureState.Available, false),
        [AppFeatures.WorkflowTriggering] = new AppFeature(AppFeatures.WorkflowTriggering, AppFeatureState.Available, false),
        [AppFeatures.CoordinatedDataSync] = new AppFeature(AppFeatures.CoordinatedDataSync, AppFeatureState.Available, false),
        [AppFeatures.ContentCaching] = new AppFeature(AppFeatures.ContentCaching, AppFeatureState.Available, false),
        [AppFeatures.VendorNotifications] = new AppFeature(AppFeatures.VendorNotifications, AppFeatureState.Available, false),
        [AppFeatures.PacsImages] = new AppFeature(AppFeatures.PacsImages, AppFeatureState.Available, false)
    };
    private readonly SemaphoreSlim _updateSemaphore = new(1, 1);

    public bool IsFeatureAvaiable(AppFeatures feature) => _features.Contains(feature);

    public async Task UpdateFeatureSettings(CancellationToken cancellationToken)
    {
        var semaphoreAcquired = false;
        try
        {
            await _updateSemaphore.WaitAsync(cancellationToken);
            semaphoreAcquired = true;

            var syncSettings = await dataLayer.SyncSettings.GetAllAsync(cancellationToken);

            // With no stored row, or a row whose Features is null, the cached list is empty; a
            // non-empty cached string is parsed as a JSON array of feature names.
            var currentFeatureSettings = syncSettings.HeadOrNone()
                .Match(syncSettings => JsonConvert.DeserializeObject<AppFeatures[]>(syncSettings.Features ?? string.Empty) ?? [],
                () => []);

            // Only features that are not preconfigured, or are preconfigured as Available, are
            // asked of the server; WrongState ones never are.
            var preconfiguredFeaturesNamesToFetch = Enum.GetValues(typeof(AppFeatures)).Cast<AppFeatures>()
                .Filter(feature => !_preconfiguredFeatures.ContainsKey(feature) || _preconfiguredFeatures[feature].FeatureState == AppFeatureState.Available)
                .Map(feature => Enum.GetName(typeof(AppFeatures), feature))
                .Join(",");

            var availablePreconfiguredFeatures = await preconfiguredFeaturesNamesToFetch.Apply(async featureNames =>
            {
                try
                {
                    // An empty name list skips the server call and yields no server-enabled
                    // features.
                    if (featureNames.IsNullOrEmpty())
                    {
                        return [];
                    }

                    var features = await apiGW.GetFeaturesAvailability(logger, featureNames, cancellationToken);

                    // Enum.Parse throws on a name this enum lacks, which lands in the catch below
                    // and falls back to the cache.
                    return features.Items.Map(feature => (feature: (AppFeatures)Enum.Parse(typeof(AppFeatures), feature.Name), value: feature.Enabled));
                }
                catch (Exception ex)
                {
                    logger.Error($"An exception occured during update features settings: {featureNames} => {ex.Message}");

                    // On any server failure every cached feature is treated as enabled, so the
                    // last saved list stays in force.
                    return currentFeatureSettings.Map(feature => (feature, value: true));
                }
            });

            // WrongState features are always appended as enabled, whatever the server or cache
            // said.
            _features = availablePreconfiguredFeatures.Filter(feature => feature.value)
                .Map(feature => feature.feature)
                .Append(_preconfiguredFeatures.Values.Filter(feature => feature.FeatureState == AppFeatureState.WrongState).Map(feature => feature.Feature))
                .ToArray();

            // The settings row is read again here rather than reused from the first read, then
            // updated or inserted with the new list.
            var sync = (await dataLayer.SyncSettings.GetAllAsync(cancellationToken)).HeadOrNone();

            await sync.Match(async syncSettings =>
                {
                    syncSettings.Features = JsonConvert.SerializeObject(_features);
                    await dataLayer.SyncSettings.UpdateAsync(syncSettings);
                },
                async () =>
                {
                    var syncSettings = new DTO.Entities.SyncSettings { Features = JsonConvert.SerializeObject(_features) };
                    await dataLayer.SyncSettings.InsertAsync(syncSettings);
                });

        }
        catch (Exception ex)
        {
            // Failures are logged, not rethrown; _features keeps whatever value it held when the
            // failure occurred.
            logger.Error($"An exception occured during feature toggler update: {ex.Message}");
        }
        finally
        {
            // The flag keeps a cancelled WaitAsync from releasing a semaphore this call never
            // took.
            if (semaphoreAcquired)
            {
                _updateSemaphore.Release();
            }
        }
    }

    /// <summary>
    /// MultiTenancy alone gives 100; WorkflowTriggering gives 500 with or without MultiTenancy;
    /// neither gives int.MaxValue and disabled.
    /// </summary>
    public (int limit, bool enabled) GetItemDownloadLimitations() =>
        IsFeatureAvaiable(AppFeatures.MultiTenancy) switch
        {
            true when !IsFeatureAvaiable(AppFeatures.WorkflowTriggering) => (limit: 100, enabled: true),
            _ when IsFeatureAvaiable(AppFeatures.WorkflowTriggering) => (limit: 500, enabled: true),
            _ => (limit: int.MaxValue, enabled: false)
        };

    /// <summary>
    /// Lists only preconfigured features, each with whether it is currently in _features.
    /// </summary>
    public IEnumerable<(AppFeatures feature, bool enabled)> GetFeatures() =>
        _preconfiguredFeatures.Values.Filter(featureState => featureState.FeatureState != AppFeatureState.Unknown)
            .Map(featureState => (feature: featureState.Feature, enabled: IsFeatureAvaiable(featureState.Feature)));
}
