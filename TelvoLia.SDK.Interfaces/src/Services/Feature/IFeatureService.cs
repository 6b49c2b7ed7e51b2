/*
 * Defines the app feature flags and the three states a feature setting can take. The service
 * refreshes feature settings under a cancellation token, answers whether a single flag is
 * available, lists every flag paired with its enabled value, and reports an item download limit
 * together with whether that limit is enabled.
 */
namespace TelvoLia.SDK.Interfaces.Services.Feature;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


public enum AppFeatures
{
    ExportToPDF_Windows,
    fullsync_action_windows_opx283,
    task_details_Windows_opx398,
    TD_filtering_windows_opx485,
    export_to_pdf_page_selection_idea913,
    portal_forms_visibility_opx667,
    win_100items_to_sync_opx603,
    win_500items_to_sync_opx603,
    win_getMore_opx647,
    customize_rbr_file_name_opx677,
    win_unattached_notification_opx698,
    advanced_image_markup_opx686,
}

public enum AppFeatureState
{
    Default,
    Deprecated,
    Forced,
}

public interface IFeatureService
{
    Task UpdateFeatureSettings(CancellationToken cancellationToken);

    bool IsFeatureAvaiable(AppFeatures feature);

    IEnumerable<(AppFeatures feature, bool enabled)> GetFeatures();

    (int limit, bool enabled) GetItemDownloadLimitations();
}
