using LanguageExt;
using static LanguageExt.Prelude;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.SDK.UI.Extensions
{
    public static class NotificationsExtensions
    {
        private static readonly IResourceHandler _resourceHandler = new ResourceHandler();
        /// <summary>
        /// Maps a bulk action and its outcome to the matching Sent, Success or Failed type. Any
        /// type without a bulk-action pairing yields None.
        /// </summary>
        public static Option<NotificationTypes> GetResultNotificationType(this NotificationTypes notificationType, bool success)
        {
            return notificationType switch
            {
                NotificationTypes.BulkActionReassignInformation when success => NotificationTypes.BulkActionReassignInformationSent,
                NotificationTypes.BulkActionReassignInformation when !success => NotificationTypes.BulkActionReassignInformationFailed,
                NotificationTypes.BulkActionReassignAll when !success => NotificationTypes.BulkActionReassignAllFailed,
                NotificationTypes.BulkActionReassignAll when success => NotificationTypes.BulkActionReassignAllSuccess,
                NotificationTypes.BulkActionReassign when !success => NotificationTypes.BulkActionReassignFailed,
                NotificationTypes.BulkActionReassign when success => NotificationTypes.BulkActionReassignSuccess,
                NotificationTypes.BulkActionChangeDueDate when !success => NotificationTypes.BulkActionChangeDueDateFailed,
                NotificationTypes.BulkActionChangeDueDate when success => NotificationTypes.BulkActionChangeDueDateSuccess,
                NotificationTypes.BulkActionChangeStatus when !success => NotificationTypes.BulkActionChangeStatusFailed,
                NotificationTypes.BulkActionChangeStatus when success => NotificationTypes.BulkActionChangeStatusSuccess,
                NotificationTypes.BulkActionUpload when !success => NotificationTypes.BulkActionUploadFailed,
                NotificationTypes.BulkActionUpload when success => NotificationTypes.BulkActionUploadSuccess,
                _ => None
            };
        }

        extension(NotificationTypes notificationType)
        {
            // Defined only for result types. All three reassign variants share the same reassign
            // success message.
            public Option<string> SuccessMessageFormat => notificationType switch
            {
                NotificationTypes.BulkActionReassignInformationSent => _resourceHandler.GetResource<string>("Toast.BulkActionReassignSuccessMessage"),
                NotificationTypes.BulkActionReassignAllSuccess => _resourceHandler.GetResource<string>("Toast.BulkActionReassignSuccessMessage"),
                NotificationTypes.BulkActionReassignSuccess => _resourceHandler.GetResource<string>("Toast.BulkActionReassignSuccessMessage"),
                NotificationTypes.BulkActionChangeDueDateSuccess => _resourceHandler.GetResource<string>("Toast.BulkActionChangeDueDateSuccessMessage"),
                NotificationTypes.BulkActionChangeStatusSuccess => _resourceHandler.GetResource<string>("Toast.BulkActionChangeStatusSuccessMessage"),
                NotificationTypes.BulkActionUploadSuccess => _resourceHandler.GetResource<string>("Toast.BulkActionUploadSuccessMessage"),
                _ => None
            };

            // Defined only for failed result types, so passing a base action type or a success
            // type yields None.
            public Option<string> CancelMessageFormat => notificationType switch
            {
                NotificationTypes.BulkActionReassignInformationFailed => _resourceHandler.GetResource<string>("Toast.BulkActionReassignCancelMessage"),
                NotificationTypes.BulkActionReassignAllFailed => _resourceHandler.GetResource<string>("Toast.BulkActionReassignCancelMessage"),
                NotificationTypes.BulkActionReassignFailed => _resourceHandler.GetResource<string>("Toast.BulkActionReassignCancelMessage"),
                NotificationTypes.BulkActionChangeDueDateFailed => _resourceHandler.GetResource<string>("Toast.BulkActionChangeDueDateCancelMessage"),
                NotificationTypes.BulkActionChangeStatusFailed => _resourceHandler.GetResource<string>("Toast.BulkActionChangeStatusCancelMessage"),
                NotificationTypes.BulkActionUploadFailed => _resourceHandler.GetResource<string>("Toast.BulkActionUploadCancelMessage"),
                _ => None
            };

            // Uses the same keys as the cancel message, so any failed type that has a cancel text
            // also has a failure text.
            public Option<string> FailureMessageFormat => notificationType switch
            {
                NotificationTypes.BulkActionReassignInformationFailed => _resourceHandler.GetResource<string>("Toast.BulkActionReassignFailureMessage"),
                NotificationTypes.BulkActionReassignAllFailed => _resourceHandler.GetResource<string>("Toast.BulkActionReassignFailureMessage"),
                NotificationTypes.BulkActionReassignFailed => _resourceHandler.GetResource<string>("Toast.BulkActionReassignFailureMessage"),
                NotificationTypes.BulkActionChangeDueDateFailed => _resourceHandler.GetResource<string>("Toast.BulkActionChangeDueDateFailureMessage"),
                NotificationTypes.BulkActionChangeStatusFailed => _resourceHandler.GetResource<string>("Toast.BulkActionChangeStatusFailureMessage"),
                NotificationTypes.BulkActionUploadFailed => _resourceHandler.GetResource<string>("Toast.BulkActionUploadFailureMessage"),
                _ => None
            };
        }
    }
}
