/*
 * Records list named features, each with an enabled flag, wrapped in an Items array.
 */
namespace TelvoLia.SDK.DTO.Settings
{
    public record FeatureDTO(
        string Name,
        bool Enabled
    );

    public record FeaturesDTO(
        FeatureDTO[] Items
    );
}
