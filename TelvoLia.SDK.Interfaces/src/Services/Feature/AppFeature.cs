/*
 * Pairs a feature with its state; EnabledByServer defaults to false.
 */
namespace TelvoLia.SDK.Interfaces.Services.Feature;

public record AppFeature(AppFeatures Feature, AppFeatureState FeatureState, bool EnabledByServer = default);
