/*
 * Keeps the in-memory list of enabled app features, rebuilt by UpdateFeatureSettings from three
 * sources: the feature list cached in sync settings, an availability query to the API gateway, and
 * a fixed table of preconfigured features. An update reads the cached list and asks the gateway
 * about every feature not marked Forced. If that call throws, it falls back to the cached list. It
 * then adds all Forced features and writes the result back to the first sync-settings row, or
 * inserts a row if none exists. IsFeatureAvaiable, GetItemDownloadLimitations and GetFeatures only
 * read the current array, so they report nothing enabled until an update has assigned it.
 */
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
    /// <summary>
    /// Enabled features from the latest update; the field is replaced by a new array rather than
    /// changed in place, so a reader sees either the old list or the new one.
    /// </summary>
    private AppFeatures[] _features = [];
    /// <summary>
    /// Forced entries are never sent to the server and always end up enabled; Default entries are
    /// queried like features missing from this table, and GetFeatures reports only the entries in
    /// this table.
    /// </summary>
    private readonly Dictionary<AppFeatures, AppFeature> _preconfiguredFeatures = new()
    {
        [AppFeatures.ExportToPDF_Windows] = new AppFeature(AppFeatures.ExportToPDF_Windows, AppFeatureState.Forced, false),
        [AppFeatures.fullsync_action_windows_opx283] = new AppFeature(AppFeatures.fullsync_action_windows_opx283, AppFeatureState.Forced, false),
        [AppFeatures.task_details_Windows_opx398] = new AppFeature(AppFeatures.task_details_Windows_opx398, AppFeatureState.Forced, false),
        [AppFeatures.TD_filtering_windows_opx485] = new AppFeature(AppFeatures.TD_filtering_windows_opx485, AppFeatureState.Forced, false),

        [AppFeatures.export_to_pdf_page_selection_idea913] = new AppFeature(AppFeatures.export_to_pdf_page_selection_idea913, AppFeatureState.Default, false),
        [AppFeatures.portal_forms_visibility_opx667] = new AppFeature(AppFeatures.portal_forms_visibility_opx667, AppFeatureState.Default, false),
        [AppFeatures.win_100items_to_sync_opx603] = new AppFeature(AppFeatures.win_100items_to_sync_opx603, AppFeatureState.Default, false),
        [AppFeatures.win_500items_to_sync_opx603] = new AppFeature(AppFeatures.win_500items_to_sync_opx603, AppFeatureState.Default, false),
        [AppFeatures.win_getMore_opx647] = new AppFeature(AppFeatures.win_getMore_opx647, AppFeatureState.Default, false),
        [AppFeatures.customize_rbr_file_name_opx677] = new AppFeature(AppFeatures.customize_rbr_file_name_opx677, AppFeatureState.Default, false),
        [AppFeatures.win_unattached_notification_opx698] = new AppFeature(AppFeatures.win_unattached_notification_opx698, AppFeatureState.Default, false),
        [AppFeatures.advanced_image_markup_opx686] = new AppFeature(AppFeatures.advanced_image_markup_opx686, AppFeatureState.Default, false)
    };
    /// <summary>
    /// One slot, so overlapping updates run one after another instead of interleaving their read,
    /// query and write of sync settings.
    /// </summary>
    private readonly SemaphoreSlim _updateSemaphore = new(1, 1);

    public bool IsFeatureAvaiable(AppFeatures feature) => _features.Contains(feature);

    public async Task UpdateFeatureSettings(CancellationToken cancellationToken)
    {
        // Set only after WaitAsync returns, so a cancellation thrown while waiting does not
        // release a slot this call never took.
        var semaphoreAcquired = false;
        try
        {
            await _updateSemaphore.WaitAsync(cancellationToken);
            semaphoreAcquired = true;

            var syncSettings = await dataLayer.SyncSettings.GetAllAsync(cancellationToken);

            // No row gives an empty array, and so does a null Features value, because
            // deserializing an empty string yields null; this list is used only as the fallback
            // when the server query fails.
            var currentFeatureSettings = syncSettings.HeadOrNone()
                .Match(syncSettings => JsonConvert.DeserializeObject<AppFeatures[]>(syncSettings.Features ?? string.Empty) ?? [],
                () => []);

            // Only features that are not preconfigured, or are preconfigured as Default, are
            // asked of the server; Forced ones never are.
            var preconfiguredFeaturesNamesToFetch = Enum.GetValues(typeof(AppFeatures)).Cast<AppFeatures>()
                .Filter(feature => !_preconfiguredFeatures.ContainsKey(feature) || _preconfiguredFeatures[feature].FeatureState == AppFeatureState.Default)
                .Map(feature => Enum.GetName(typeof(AppFeatures), feature))
                .Join(",");

            // Apply just hands the joined name string to the lambda; for example, with A Forced, B
            // Default and C not in the table, the string is "B,C".
            var availablePreconfiguredFeatures = await preconfiguredFeaturesNamesToFetch.Apply(async featureNames =>
            {
                try
                {
                    if (featureNames.IsNullOrEmpty())
                    {
                        // An empty string means every enum value is Forced, so the gateway is not
                        // called.
                        return [];
                    }

                    var features = await apiGW.GetFeaturesAvailability(logger, featureNames, cancellationToken);

                    // A name the enum does not define makes Enum.Parse throw, which lands in the
                    // catch below and switches to the cached list.
                    return features.Items.Map(feature => (feature: (AppFeatures)Enum.Parse(typeof(AppFeatures), feature.Name), value: feature.Enabled));
                }
                catch (Exception ex)
                {
                    logger.Error($"An exception occured during update features settings: {featureNames} => {ex.Message}");

                    // Every cached feature counts as enabled; the cached list can already hold
                    // Forced features, so they may appear twice in _features, which Contains
                    // tolerates.
                    return currentFeatureSettings.Map(feature => (feature, value: true));
                }
            });

            // Forced features are always appended as enabled, whatever the server or cache
            // said.
            _features = availablePreconfiguredFeatures.Filter(feature => feature.value)
                .Map(feature => feature.feature)
                .Append(_preconfiguredFeatures.Values.Filter(feature => feature.FeatureState == AppFeatureState.Forced).Map(feature => feature.Feature))
                .ToArray();

            // Sync settings are read again; an existing first row is updated, otherwise a new row
            // is inserted.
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
            // Any failure, including cancellation, is logged and swallowed; _features keeps its
            // previous list unless the failure happened after it was reassigned.
            logger.Error($"An exception occured during feature toggler update: {ex.Message}");
        }
        finally
        {
            if (semaphoreAcquired)
            {
                _updateSemaphore.Release();
            }
        }
    }

    /// <summary>
    /// win_100items alone gives 100; win_500items gives 500 with or without win_100items;
    /// neither gives int.MaxValue and disabled.
    /// </summary>
    public (int limit, bool enabled) GetItemDownloadLimitations() =>
        IsFeatureAvaiable(AppFeatures.win_100items_to_sync_opx603) switch
        {
            true when !IsFeatureAvaiable(AppFeatures.win_500items_to_sync_opx603) => (limit: 100, enabled: true),
            _ when IsFeatureAvaiable(AppFeatures.win_500items_to_sync_opx603) => (limit: 500, enabled: true),
            _ => (limit: int.MaxValue, enabled: false)
        };

    /// <summary>
    /// Features missing from the preconfigured table are never reported here, even when enabled.
    /// </summary>
    public IEnumerable<(AppFeatures feature, bool enabled)> GetFeatures() =>
        _preconfiguredFeatures.Values.Filter(featureState => featureState.FeatureState != AppFeatureState.Deprecated)
            .Map(featureState => (feature: featureState.Feature, enabled: IsFeatureAvaiable(featureState.Feature)));
}
