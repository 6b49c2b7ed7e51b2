/*
 * Links each bulk task action's in-progress notification type to the type that reports its result,
 * and gives the localized message format for each result type. GetResultNotificationType picks the
 * Successful or Failed type from the in-progress type and an outcome flag. The extension
 * properties then take the result type and look up the toast message. SuccessMessageFormat answers
 * only for Successful types. CancelMessageFormat and FailureMessageFormat answer only for Failed
 * types, so a caller holding a Failed type can get both texts and choose between them. All lookups
 * go through one resource handler that is shared by the whole class.
 */
using LanguageExt;
using static LanguageExt.Prelude;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.SDK.UI.Extensions
{
    public static class NotificationsExtensions
    {
        /// <summary>
        /// The handler is created once, when the type is initialized, and every message lookup in
        /// this class uses it.
        /// </summary>
        private static readonly IResourceHandler _resourceHandler = new ResourceHandler();
        /// <summary>
        /// Upload is the one bulk action the program also runs on its own, so its failed items stay
        /// selected.
        /// </summary>
        public static bool IsAutomaticTask(this NotificationTypes notificationType) => notificationType == NotificationTypes.BulkUploadInProgress;

        /// <summary>
        /// Maps a bulk action (its in-progress type; assign-to-me and unassign are the reassign
        /// variants) and its outcome to the matching Successful or Failed type. Any type without a
        /// bulk-action pairing yields None.
        /// </summary>
        public static Option<NotificationTypes> GetResultNotificationType(NotificationTypes notificationType, bool success)
        {
            // Each in-progress type has two guarded arms, one for each value of success. For
            // example, BulkChangeStatusInProgress with success set to false gives
            // BulkChangeStatusFailed. Any other type, including a type that is already a result,
            // falls through to None.
            return notificationType switch
            {
                NotificationTypes.BulkUnassignInProgress when success => NotificationTypes.BulkUnassignSuccessful,
                NotificationTypes.BulkUnassignInProgress when !success => NotificationTypes.BulkUnassignFailed,
                NotificationTypes.BulkAssignToMeInProgress when !success => NotificationTypes.BulkAssignToMeFailed,
                NotificationTypes.BulkAssignToMeInProgress when success => NotificationTypes.BulkAssignToMeSuccessful,
                NotificationTypes.BulkReassignInProgress when !success => NotificationTypes.BulkReassignFailed,
                NotificationTypes.BulkReassignInProgress when success => NotificationTypes.BulkReassignSuccessful,
                NotificationTypes.BulkChangeDueDateInProgress when !success => NotificationTypes.BulkChangeDueDateFailed,
                NotificationTypes.BulkChangeDueDateInProgress when success => NotificationTypes.BulkChangeDueDateSuccessful,
                NotificationTypes.BulkChangeStatusInProgress when !success => NotificationTypes.BulkChangeStatusFailed,
                NotificationTypes.BulkChangeStatusInProgress when success => NotificationTypes.BulkChangeStatusSuccessful,
                NotificationTypes.BulkUploadInProgress when !success => NotificationTypes.BulkUploadFailed,
                NotificationTypes.BulkUploadInProgress when success => NotificationTypes.BulkUploadSuccessful,
                _ => None
            };
        }

        /// <summary>
        /// These extension members are declared on NotificationTypes itself, so callers read them
        /// as properties, for example type.SuccessMessageFormat.
        /// </summary>
        extension(NotificationTypes notificationType)
        {
            // The resource is fetched again on each property read. Unassign, assign-to-me and
            // reassign all share the reassign success key, so these three actions show the same
            // message format.
            public Option<string> SuccessMessageFormat => notificationType switch
            {
                NotificationTypes.BulkUnassignSuccessful => _resourceHandler.GetResource<string>("Toast.BulkActionReassignSuccessMessage"),
                NotificationTypes.BulkAssignToMeSuccessful => _resourceHandler.GetResource<string>("Toast.BulkActionReassignSuccessMessage"),
                NotificationTypes.BulkReassignSuccessful => _resourceHandler.GetResource<string>("Toast.BulkActionReassignSuccessMessage"),
                NotificationTypes.BulkChangeDueDateSuccessful => _resourceHandler.GetResource<string>("Toast.BulkActionChangeDueDateSuccessMessage"),
                NotificationTypes.BulkChangeStatusSuccessful => _resourceHandler.GetResource<string>("Toast.BulkActionChangeStatusSuccessMessage"),
                NotificationTypes.BulkUploadSuccessful => _resourceHandler.GetResource<string>("Toast.BulkActionUploadSuccessMessage"),
                _ => None
            };

            // Only the Failed types have a cancel message. As with success, the three assignee
            // actions share a single reassign key.
            public Option<string> CancelMessageFormat => notificationType switch
            {
                NotificationTypes.BulkUnassignFailed => _resourceHandler.GetResource<string>("Toast.BulkActionReassignCancelMessage"),
                NotificationTypes.BulkAssignToMeFailed => _resourceHandler.GetResource<string>("Toast.BulkActionReassignCancelMessage"),
                NotificationTypes.BulkReassignFailed => _resourceHandler.GetResource<string>("Toast.BulkActionReassignCancelMessage"),
                NotificationTypes.BulkChangeDueDateFailed => _resourceHandler.GetResource<string>("Toast.BulkActionChangeDueDateCancelMessage"),
                NotificationTypes.BulkChangeStatusFailed => _resourceHandler.GetResource<string>("Toast.BulkActionChangeStatusCancelMessage"),
                NotificationTypes.BulkUploadFailed => _resourceHandler.GetResource<string>("Toast.BulkActionUploadCancelMessage"),
                _ => None
            };

            // This uses the same Failed types as CancelMessageFormat but different resource keys,
            // so each failed action has both a cancel text and a failure text.
            public Option<string> FailureMessageFormat => notificationType switch
            {
                NotificationTypes.BulkUnassignFailed => _resourceHandler.GetResource<string>("Toast.BulkActionReassignFailureMessage"),
                NotificationTypes.BulkAssignToMeFailed => _resourceHandler.GetResource<string>("Toast.BulkActionReassignFailureMessage"),
                NotificationTypes.BulkReassignFailed => _resourceHandler.GetResource<string>("Toast.BulkActionReassignFailureMessage"),
                NotificationTypes.BulkChangeDueDateFailed => _resourceHandler.GetResource<string>("Toast.BulkActionChangeDueDateFailureMessage"),
                NotificationTypes.BulkChangeStatusFailed => _resourceHandler.GetResource<string>("Toast.BulkActionChangeStatusFailureMessage"),
                NotificationTypes.BulkUploadFailed => _resourceHandler.GetResource<string>("Toast.BulkActionUploadFailureMessage"),
                _ => None
            };
        }
    }
}
