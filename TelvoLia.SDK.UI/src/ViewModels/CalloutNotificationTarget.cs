/*
 * Two targets, UploadAll as 0 and Sync as 1, in declaration order.
 */
namespace TelvoLia.SDK.UI.ViewModels
{
    public enum CalloutNotificationTarget
    {
        UploadAll,
        Sync
    }
}
