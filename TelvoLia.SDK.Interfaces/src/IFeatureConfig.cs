/*
 * Exposes read-only flags for developer tools and PDF export.
 */
namespace TelvoLia.SDK.Interfaces;

public interface IFeatureConfig
{
    bool DevTools { get; }

    bool ExportToPDF { get; }
}
