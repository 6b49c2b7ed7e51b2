/*
 * Supplies the string keys that the rest of the program uses to look up localized texts and
 * brushes, grouped by screen or feature in nested static classes. Each value is a compile-time
 * constant joined from nameof of the class or field and string literals, so the key text can be
 * read straight from its declaration: nameof(Login) + "." + nameof(ServerPrefix) gives
 * "Login.ServerPrefix". The classes have no state and no methods; callers only read the constants.
 * Key formats differ between groups (dot-separated, run together, or wholly literal), so the
 * expression, not the field name, decides each key.
 */
namespace TelvoLia.Common
{
    /// <inheritdoc />
    /// <summary>
    /// List of resource keys to use with ResourceController.
    /// </summary>
    public static class ResourceKeys
    {
        // Common keys:
        public const string InternetConnectionLostErrorMessage = nameof(InternetConnectionLostErrorMessage);
        /// <summary>
        /// Common keys use nameof of the field alone, so each key is the bare identifier with no
        /// group prefix. This one is "AttachmentDownloadFailedErrorMessage". Because these are
        /// const strings, their text is copied into every assembly that reads them when that
        /// assembly is compiled. A changed value only reaches code that has been recompiled against
        /// this one.
        /// </summary>
        public const string AttachmentDownloadFailedErrorMessage = nameof(AttachmentDownloadFailedErrorMessage);
        /// <summary>
        /// The short keys "By", "My", "Team" and "Empty" carry no prefix. Any other constant in
        /// this class whose expression also reduces to one of these words would name the same
        /// resource entry.
        /// </summary>
        public const string By = nameof(By);
        public const string My = nameof(My);
        public const string Team = nameof(Team);
        /// <summary>
        /// The value is the four-letter key "Empty". It names a resource entry and is not
        /// string.Empty, so it never counts as a blank string in checks such as
        /// string.IsNullOrEmpty.
        /// </summary>
        public const string Empty = nameof(Empty);

        /// <summary>
        /// Class contains resources keys related to cancellation dialog for application update download.
        /// </summary>
        public static class AppDownloadUpdateCancelDialog
        {
            /// <summary>
            /// The prefix is the literal "App.DownloadUpdate.CancelDialog." and does not come from
            /// the class name. Renaming the class keeps these keys unchanged, and the key here is
            /// "App.DownloadUpdate.CancelDialog.Title".
            /// </summary>
            public const string Title = "App.DownloadUpdate.CancelDialog." + nameof(Title);
            public const string Message = "App.DownloadUpdate.CancelDialog." + nameof(Message);
            /// <summary>
            /// The same literal prefix is joined to each field name, giving
            /// "App.DownloadUpdate.CancelDialog.CancelButtonLabel" here. Renaming the field through
            /// nameof would change the key and break the link to its entry.
            /// </summary>
            public const string CancelButtonLabel = "App.DownloadUpdate.CancelDialog." + nameof(CancelButtonLabel);
            public const string ContinueButtonLabel = "App.DownloadUpdate.CancelDialog." + nameof(ContinueButtonLabel);
        }

        /// <summary>
        /// Class contains resources keys related to update dialog.
        /// </summary>
        public static class AppUpdateDialog
        {
            /// <summary>
            /// This group joins the class name and the field name with no dot between them, so the
            /// key is "AppUpdateDialogTitle" and not "AppUpdateDialog.Title". The same rule applies
            /// to every constant in this class.
            /// </summary>
            public const string Title = nameof(AppUpdateDialog) + nameof(Title);
            /// <summary>
            /// Following the no-dot rule, the key is "AppUpdateDialogInstallUpdate". A new constant
            /// added here must leave out the dot as well, or it will not fit this group's format.
            /// </summary>
            public const string InstallUpdate = nameof(AppUpdateDialog) + nameof(InstallUpdate);
            public const string RemindMeLater = nameof(AppUpdateDialog) + nameof(RemindMeLater);
            public const string Cancel = nameof(AppUpdateDialog) + nameof(Cancel);
            public const string NewVersionAvailableHeader = nameof(AppUpdateDialog) + nameof(NewVersionAvailableHeader);
            /// <summary>
            /// The two numbered headers are separate keys,
            /// "AppUpdateDialogNewVersionAvailableHeader1" and "...Header2". Each is distinct from
            /// the unnumbered "AppUpdateDialogNewVersionAvailableHeader" above.
            /// </summary>
            public const string NewVersionAvailableHeader1 = nameof(AppUpdateDialog) + nameof(NewVersionAvailableHeader1);
            public const string NewVersionAvailableHeader2 = nameof(AppUpdateDialog) + nameof(NewVersionAvailableHeader2);
            /// <summary>
            /// The key is "AppUpdateDialogChangeLogHeader". nameof takes only the simple field
            /// name, never the path of the containing class.
            /// </summary>
            public const string ChangeLogHeader = nameof(AppUpdateDialog) + nameof(ChangeLogHeader);
        }

        /// <summary>
        /// Class contains resources keys related to application colors.
        /// </summary>
        public static class Brushes
        {
            /// <summary>
            /// Brush keys are the bare field names, "BrandedAppColor" and
            /// "Branded60PercentAppColor". The class name Brushes does not appear in them, unlike
            /// most groups below.
            /// </summary>
            public const string BrandedAppColor = nameof(BrandedAppColor);
            public const string Branded60PercentAppColor = nameof(Branded60PercentAppColor);
        }

        /// <summary>
        /// Class contains keys related to business layer.
        /// </summary>
        public static class BusinessLayer
        {
            /// <summary>
            /// The key is "BusinessLayer.PortalIsNotAvailableOfflineErrorMessage". It is a
            /// different entry from Toast.DeepLinkPortalIsNotAvailableOfflineMessage, even though
            /// the wording is close.
            /// </summary>
            public const string PortalIsNotAvailableOfflineErrorMessage = nameof(BusinessLayer) + "." + nameof(PortalIsNotAvailableOfflineErrorMessage);
        }

        /// <summary>
        /// Class contains keys related to ChangeTaskDueDate dialog.
        /// </summary>
        public static class ChangeTaskDueDateDialog
        {
            /// <summary>
            /// The key is the class name, a dot, then the field name:
            /// "ChangeTaskDueDateDialog.ChangeDueDate". Most nested classes below follow this
            /// pattern.
            /// </summary>
            public const string ChangeDueDate = nameof(ChangeTaskDueDateDialog) + "." + nameof(ChangeDueDate);
            public const string ChangeButtonLabel = nameof(ChangeTaskDueDateDialog) + "." + nameof(ChangeButtonLabel);
            /// <summary>
            /// Several dialogs declare a CancelButtonLabel. The class-name prefix keeps them apart:
            /// this one is "ChangeTaskDueDateDialog.CancelButtonLabel", while the next class gives
            /// "ChangeTaskStatusDialog.CancelButtonLabel".
            /// </summary>
            public const string CancelButtonLabel = nameof(ChangeTaskDueDateDialog) + "." + nameof(CancelButtonLabel);
        }

        /// <summary>
        /// Class contains keys related to ChangeTaskStatus dialog.
        /// </summary>
        public static class ChangeTaskStatusDialog
        {
            /// <summary>
            /// The key is "ChangeTaskStatusDialog.ChangeTaskStatus". The field and its class share
            /// most of their name, but nameof keeps only the field's own identifier after the dot.
            /// </summary>
            public const string ChangeTaskStatus = nameof(ChangeTaskStatusDialog) + "." + nameof(ChangeTaskStatus);
            public const string ChangeButtonLabel = nameof(ChangeTaskStatusDialog) + "." + nameof(ChangeButtonLabel);
            /// <summary>
            /// The key is "ChangeTaskStatusDialog.CancelButtonLabel", a separate entry from the
            /// cancel labels in the other dialog groups.
            /// </summary>
            public const string CancelButtonLabel = nameof(ChangeTaskStatusDialog) + "." + nameof(CancelButtonLabel);
        }

        /// <summary>
        /// Class contains keys related to Context Search control.
        /// </summary>
        public static class ContextSearch
        {
            /// <summary>
            /// The key is "ContextSearch.EmptySearchResultLabel". The "Responses" variant on the
            /// next line is its own key, not a suffix added at run time.
            /// </summary>
            public const string EmptySearchResultLabel = nameof(ContextSearch) + "." + nameof(EmptySearchResultLabel);
            public const string ResponsesEmptySearchResultLabel = nameof(ContextSearch) + "." + nameof(ResponsesEmptySearchResultLabel);
            public const string DescriptionLabel = nameof(ContextSearch) + "." + nameof(DescriptionLabel);
            /// <summary>
            /// The suffix is the literal "AssigneeOn", not the field name. The key is
            /// "ContextSearch.AssigneeOn", so renaming the field leaves the key as it is.
            /// </summary>
            public const string AssigneeOnLabel = nameof(ContextSearch) + ".AssigneeOn";
            /// <summary>
            /// Unlike the labels above in this class, the gradient keys have no dot. The key is
            /// "ContextSearchGradientStop1Color", and a dot inserted here would name a different
            /// entry.
            /// </summary>
            public const string GradientStop1Color = nameof(ContextSearch) + nameof(GradientStop1Color);
            public const string GradientStop2Color = nameof(ContextSearch) + nameof(GradientStop2Color);
            /// <summary>
            /// The closed-task stops follow the same no-dot form, for example
            /// "ContextSearchGradientStop1ClosedTaskColor". They are separate keys from the two
            /// stops above.
            /// </summary>
            public const string GradientStop1ClosedTaskColor = nameof(ContextSearch) + nameof(GradientStop1ClosedTaskColor);
            public const string GradientStop2ClosedTaskColor = nameof(ContextSearch) + nameof(GradientStop2ClosedTaskColor);
        }

        /// <summary>
        /// Class contains keys related to CopyResponse dialog.
        /// </summary>
        public static class CopyResponseDialog
        {
            /// <summary>
            /// The key is "CopyResponseDialog.CopyResponse", and Copying on the next line gives
            /// "CopyResponseDialog.Copying".
            /// </summary>
            public const string CopyResponse = nameof(CopyResponseDialog) + "." + nameof(CopyResponse);
            public const string Copying = nameof(CopyResponseDialog) + "." + nameof(Copying);
            /// <summary>
            /// The key is "CopyResponseDialog.CancelButtonLabel". It is kept apart from the other
            /// dialogs' cancel labels only by the class-name prefix.
            /// </summary>
            public const string CancelButtonLabel = nameof(CopyResponseDialog) + "." + nameof(CancelButtonLabel);
        }

        /// <summary>
        /// Class contains keys related to CustomDialog.
        /// </summary>
        public static class CustomDialog
        {
            /// <summary>
            /// The key is "CustomDialog.SuccessTitle". The Error and Warning titles that follow are
            /// built the same way.
            /// </summary>
            public const string SuccessTitle = nameof(CustomDialog) + "." + nameof(SuccessTitle);
            public const string ErrorTitle = nameof(CustomDialog) + "." + nameof(ErrorTitle);
            public const string WarningTitle = nameof(CustomDialog) + "." + nameof(WarningTitle);
            /// <summary>
            /// The button keys run "CustomDialog.OkButtonLabel", "CustomDialog.CancelButtonLabel"
            /// and onward, one key per field.
            /// </summary>
            public const string OkButtonLabel = nameof(CustomDialog) + "." + nameof(OkButtonLabel);
            public const string CancelButtonLabel = nameof(CustomDialog) + "." + nameof(CancelButtonLabel);
            public const string YesButtonLabel = nameof(CustomDialog) + "." + nameof(YesButtonLabel);
            public const string NoButtonLabel = nameof(CustomDialog) + "." + nameof(NoButtonLabel);
            public const string SaveButtonLabel = nameof(CustomDialog) + "." + nameof(SaveButtonLabel);
            public const string DiscardButtonLabel = nameof(CustomDialog) + "." + nameof(DiscardButtonLabel);
            /// <summary>
            /// The key keeps the field's short form exactly: "CustomDialog.NoInetTitle". nameof
            /// copies the identifier as written.
            /// </summary>
            public const string NoInetTitle = nameof(CustomDialog) + "." + nameof(NoInetTitle);
            public const string NoInetMessage = nameof(CustomDialog) + "." + nameof(NoInetMessage);
            /// <summary>
            /// The key is "CustomDialog.SaveBeforeExportToPdfMessage", and the button label on the
            /// next line gives "CustomDialog.SaveBeforeExportToPdfButtonLabel".
            /// </summary>
            public const string SaveBeforeExportToPdfMessage = nameof(CustomDialog) + "." + nameof(SaveBeforeExportToPdfMessage);
            public const string SaveBeforeExportToPdfButtonLabel = nameof(CustomDialog) + "." + nameof(SaveBeforeExportToPdfButtonLabel);
            /// <summary>
            /// The field name repeats the class name, but the literal suffix leaves it out. The key
            /// is "CustomDialog.CloseApplicationButtonLabel", not
            /// "CustomDialog.CustomDialogCloseApplicationButtonLabel".
            /// </summary>
            public const string CustomDialogCloseApplicationButtonLabel = nameof(CustomDialog) + ".CloseApplicationButtonLabel";
            /// <summary>
            /// The literal suffix drops the repeated class name, so the key is
            /// "CustomDialog.LearnMoreButtonLabel". Renaming the field has no effect on it.
            /// </summary>
            public const string CustomDialogLearnMoreButtonLabel = nameof(CustomDialog) + ".LearnMoreButtonLabel";
            /// <summary>
            /// The key is "CustomDialog.NoFreeSpaceDialogTitle", and the message on the next line
            /// becomes "CustomDialog.NoFreeSpaceDialogMessage". Both are written as literals.
            /// </summary>
            public const string CustomDialogNoFreeSpaceDialogTitle = nameof(CustomDialog) + ".NoFreeSpaceDialogTitle";
            public const string CustomDialogNoFreeSpaceDialogMessage = nameof(CustomDialog) + ".NoFreeSpaceDialogMessage";
        }

        /// <summary>
        /// Class contains keys related to dashboards.
        /// </summary>
        public static class Dashboards
        {
            /// <summary>
            /// The whole key is the literal "Dashboard.DashboardsLabel". Neither the class name
            /// Dashboards nor the field name TabLabel appears in it, whereas Forms.TabLabel and
            /// Tasks.TabLabel do carry their class names.
            /// </summary>
            public const string TabLabel = "Dashboard.DashboardsLabel";
        }

        /// <summary>
        /// Class contains keys related to DeepLink.
        /// </summary>
        public static class DeepLink
        {
            /// <summary>
            /// The DeepLink keys add a third level taken from a literal:
            /// "DeepLink.CannotProcessDeepLinkDueToEditModeDialog.Title". The Title and Message
            /// suffixes are also literals.
            /// </summary>
            public const string CannotProcessDeepLinkDueToEditModeDialogTitle = nameof(DeepLink) + ".CannotProcessDeepLinkDueToEditModeDialog.Title";
            public const string CannotProcessDeepLinkDueToEditModeDialogMessage = nameof(DeepLink) + ".CannotProcessDeepLinkDueToEditModeDialog.Message";
            /// <summary>
            /// The key is "DeepLink.GetDeepLinkLogoutDialog.Title". The Message and
            /// LogoutButtonLabel keys that follow share the same dialog segment.
            /// </summary>
            public const string GetDeepLinkLogoutDialogTitle = nameof(DeepLink) + ".GetDeepLinkLogoutDialog.Title";
            public const string GetDeepLinkLogoutDialogMessage = nameof(DeepLink) + ".GetDeepLinkLogoutDialog.Message";
            /// <summary>
            /// The key is "DeepLink.GetDeepLinkLogoutDialog.LogoutButtonLabel". It is a separate
            /// entry from Logout.LogoutButtonLabel.
            /// </summary>
            public const string GetDeepLinkLogoutDialogLogoutButtonLabel = nameof(DeepLink) + ".GetDeepLinkLogoutDialog.LogoutButtonLabel";
        }

        /// <summary>
        /// Class contains keys related to DeepLink has parse errors.
        /// </summary>
        public static class DeepLinkParser
        {
            /// <summary>
            /// Parser keys are "DeepLinkParser." plus the field name, for example
            /// "DeepLinkParser.SyncParameterNotFound". They are distinct from both the DeepLink
            /// group and the Toast.DeepLink keys.
            /// </summary>
            public const string SyncParameterNotFound = nameof(DeepLinkParser) + "." + nameof(SyncParameterNotFound);
            public const string ServerUrlNotFound = nameof(DeepLinkParser) + "." + nameof(ServerUrlNotFound);
            public const string InvalidServerUrl = nameof(DeepLinkParser) + "." + nameof(InvalidServerUrl);
            /// <summary>
            /// nameof copies the identifier's case exactly. This gives
            /// "DeepLinkParser.PortalIDNotFound", while the next line gives
            /// "DeepLinkParser.InvalidPortalId", and each must match its entry letter for letter.
            /// </summary>
            public const string PortalIDNotFound = nameof(DeepLinkParser) + "." + nameof(PortalIDNotFound);
            public const string InvalidPortalId = nameof(DeepLinkParser) + "." + nameof(InvalidPortalId);
            public const string InvalidFormId = nameof(DeepLinkParser) + "." + nameof(InvalidFormId);
            public const string InvalidResponseId = nameof(DeepLinkParser) + "." + nameof(InvalidResponseId);
            /// <summary>
            /// The key is "DeepLinkParser.ResponseIdNotFound". It is a separate key from
            /// InvalidResponseId above.
            /// </summary>
            public const string ResponseIdNotFound = nameof(DeepLinkParser) + "." + nameof(ResponseIdNotFound);
            public const string InvalidTaskId = nameof(DeepLinkParser) + "." + nameof(InvalidTaskId);
            public const string TaskIdNotFound = nameof(DeepLinkParser) + "." + nameof(TaskIdNotFound);
            public const string InvalidTaskDefinitionId = nameof(DeepLinkParser) + "." + nameof(InvalidTaskDefinitionId);
            /// <summary>
            /// The key is "DeepLinkParser.InvalidResponseAction". Every parser key has the form
            /// class name, dot, field name.
            /// </summary>
            public const string InvalidResponseAction = nameof(DeepLinkParser) + "." + nameof(InvalidResponseAction);
            public const string InvalidLinkBranch = nameof(DeepLinkParser) + "." + nameof(InvalidLinkBranch);
            public const string InvalidCustomResponseParameters = nameof(DeepLinkParser) + "." + nameof(InvalidCustomResponseParameters);
            public const string InvalidCustomLaunchScheme = nameof(DeepLinkParser) + "." + nameof(InvalidCustomLaunchScheme);
            public const string UnexpectedParameterLinkType = nameof(DeepLinkParser) + "." + nameof(UnexpectedParameterLinkType);
            /// <summary>
            /// The key is "DeepLinkParser.InvalidDeepLinkFormat". It is a separate entry from
            /// Toast.DeepLinkValidationFailedMessage.
            /// </summary>
            public const string InvalidDeepLinkFormat = nameof(DeepLinkParser) + "." + nameof(InvalidDeepLinkFormat);
            public const string InvalidTaskViewMode = nameof(DeepLinkParser) + "." + nameof(InvalidTaskViewMode);
        }

        /// <summary>
        /// Class contains keys related to EditFiltersDialog.
        /// </summary>
        public static class EditFiltersDialog
        {
            /// <summary>
            /// The key is "EditFiltersDialog.SaveButtonLabel", separate from
            /// CustomDialog.SaveButtonLabel. The next line gives
            /// "EditFiltersDialog.SaveAsNewButtonLabel".
            /// </summary>
            public const string SaveButtonLabel = nameof(EditFiltersDialog) + "." + nameof(SaveButtonLabel);
            public const string SaveAsNewButtonLabel = nameof(EditFiltersDialog) + "." + nameof(SaveAsNewButtonLabel);
        }

        /// <summary>
        /// Class contains keys related to Feature's and Feedback's notifications.
        /// </summary>
        public static class FeatureNotificationsAndFeedback
        {
            /// <summary>
            /// Three literals are joined with no separator and with no class name, giving
            /// "BulkActionsFeatureNotificationHeader". The compiler folds the joins into one
            /// constant, so no string is built at run time.
            /// </summary>
            public const string BulkActionsNotificationHeader = "BulkActions" + "FeatureNotification" + "Header";

            /// <summary>
            /// The key is "BulkActionsFeatureNotificationText". No nameof is used, so renaming the
            /// field or the class leaves the key unchanged.
            /// </summary>
            public const string BulkActionsNotificationText = "BulkActions" + "FeatureNotification" + "Text";

            /// <summary>
            /// The key is "BulkActionsFeatureNotificationHyperlinkText". It shares the
            /// "BulkActionsFeatureNotification" stem with the two keys above.
            /// </summary>
            public const string BulkActionsNotificationHyperlinkText = "BulkActions" + "FeatureNotification" + "HyperlinkText";

            /// <summary>
            /// The key is only the joined literal text, with the middle literal spelled the same as
            /// in the field name. The field name itself plays no part, so it can be renamed freely.
            /// </summary>
            public const string BulkActionsFeeadbackHeader = "BulkActions" + "Feeadback" + "Header";

            /// <summary>
            /// Built from the same three-part pattern with the feedback segment, followed by
            /// "Text".
            /// </summary>
            public const string BulkActionsFeeadbackText = "BulkActions" + "Feeadback" + "Text";

            /// <summary>
            /// Built from the same three-part pattern with the feedback segment, followed by
            /// "HyperlinkText".
            /// </summary>
            public const string BulkActionsFeeadbackHyperlinkText = "BulkActions" + "Feeadback" + "HyperlinkText";
        }

        /// <summary>
        /// Class contains keys related to Filter Assignee dialog.
        /// </summary>
        public static class FilterAssigneeDialog
        {
            /// <summary>
            /// The key is "FilterAssigneeDialog.ContactsOutOf", and the next line gives
            /// "FilterAssigneeDialog.Found".
            /// </summary>
            public const string ContactsOutOf = nameof(FilterAssigneeDialog) + "." + nameof(ContactsOutOf);
            public const string Found = nameof(FilterAssigneeDialog) + "." + nameof(Found);
        }

        /// <summary>
        /// Class contains keys related to FiltersDialog.
        /// </summary>
        public static class FiltersDialog
        {
            /// <summary>
            /// The key is "FiltersDialog.Filters". The class is FiltersDialog, not the
            /// FilterAssigneeDialog group above, so these keys do not overlap.
            /// </summary>
            public const string Filters = nameof(FiltersDialog) + "." + nameof(Filters);
            /// <summary>
            /// The key is "FiltersDialog.ClearAllButtonLabel", separate from
            /// ReassignTaskDialog.ClearAllButtonLabel.
            /// </summary>
            public const string ClearAllButtonLabel = nameof(FiltersDialog) + "." + nameof(ClearAllButtonLabel);
            public const string GeneralFiltersTabLabel = nameof(FiltersDialog) + "." + nameof(GeneralFiltersTabLabel);
            public const string SavedFiltersTabLabel = nameof(FiltersDialog) + "." + nameof(SavedFiltersTabLabel);
            public const string SaveFilterButtonLabel = nameof(FiltersDialog) + "." + nameof(SaveFilterButtonLabel);
            public const string ApplyButtonLabel = nameof(FiltersDialog) + "." + nameof(ApplyButtonLabel);
            public const string CancelButtonLabel = nameof(FiltersDialog) + "." + nameof(CancelButtonLabel);
            public const string SelectedGeneralFilters = nameof(FiltersDialog) + "." + nameof(SelectedGeneralFilters);
            /// <summary>
            /// The key is "FiltersDialog.FoundLabel". It is separate from
            /// "FilterAssigneeDialog.Found" and "Forms.Responses.Filter.FoundLabel".
            /// </summary>
            public const string FoundLabel = nameof(FiltersDialog) + "." + nameof(FoundLabel);
        }

        /// <summary>
        /// Class contains keys related to Filters Page and its controls.
        /// </summary>
        public static class FiltersPage
        {
            /// <summary>
            /// A literal middle segment gives the key
            /// "FiltersPage.ComboMultiSelectedDataTemplate.StringFormat". Only the class name is
            /// derived by nameof.
            /// </summary>
            public const string ComboMultiSelectedDataTemplateStringFormat = nameof(FiltersPage) + ".ComboMultiSelectedDataTemplate.StringFormat";
            /// <summary>
            /// The key is "FiltersPage.SelectFilterValues". It is built with nameof, unlike the
            /// dotted Date keys below.
            /// </summary>
            public const string SelectFilterValues = nameof(FiltersPage) + "." + nameof(SelectFilterValues);
            /// <summary>
            /// The Date keys share the literal "FiltersPage.Date." stem. DateNone gives
            /// "FiltersPage.Date.None" and DateNoDate on the next line gives
            /// "FiltersPage.Date.NoDate", two separate entries.
            /// </summary>
            public const string DateNone = nameof(FiltersPage) + ".Date.None";
            public const string DateNoDate = nameof(FiltersPage) + ".Date.NoDate";
            public const string DateToday = nameof(FiltersPage) + ".Date.Today";
            public const string DatePreviousWeek = nameof(FiltersPage) + ".Date.PreviousWeek";
            public const string DateNextWeek = nameof(FiltersPage) + ".Date.NextWeek";
            public const string DateCurrentMonth = nameof(FiltersPage) + ".Date.CurrentMonth";
            /// <summary>
            /// The key is "FiltersPage.Date.CustomRange". The field names drop the dot that the
            /// keys carry, so the suffix is written out as a literal.
            /// </summary>
            public const string DateCustomRange = nameof(FiltersPage) + ".Date.CustomRange";
            public const string DateYesterday = nameof(FiltersPage) + ".Date.Yesterday";
            public const string DateTomorrow = nameof(FiltersPage) + ".Date.Tomorrow";
            public const string DateCurrentWeek = nameof(FiltersPage) + ".Date.CurrentWeek";
            public const string DatePreviousMonth = nameof(FiltersPage) + ".Date.PreviousMonth";
            public const string DateNextMonth = nameof(FiltersPage) + ".Date.NextMonth";
            /// <summary>
            /// The key is "FiltersPage.QuickFilter.Open". Tasks declares fields with the same names
            /// that give "Tasks.QuickFilter.Open", a different key.
            /// </summary>
            public const string QuickFilterOpen = nameof(FiltersPage) + ".QuickFilter.Open";
            public const string QuickFilterUnread = nameof(FiltersPage) + ".QuickFilter.Unread";
            public const string QuickFilterNotUploaded = nameof(FiltersPage) + ".QuickFilter.NotUploaded";
            public const string QuickFilterOverdue = nameof(FiltersPage) + ".QuickFilter.Overdue";
            /// <summary>
            /// From here the keys return to the nameof form, for example
            /// "FiltersPage.NotSpecifiedLabel".
            /// </summary>
            public const string NotSpecifiedLabel = nameof(FiltersPage) + "." + nameof(NotSpecifiedLabel);
            public const string FromLabel = nameof(FiltersPage) + "." + nameof(FromLabel);
            public const string ToLabel = nameof(FiltersPage) + "." + nameof(ToLabel);
            public const string StatusesLabel = nameof(FiltersPage) + "." + nameof(StatusesLabel);
            /// <summary>
            /// The key is "FiltersPage.AssigneeLabel". It is a separate entry from
            /// Tasks.Details.AssigneeLabel.
            /// </summary>
            public const string AssigneeLabel = nameof(FiltersPage) + "." + nameof(AssigneeLabel);
            public const string TaskDefinitionsLabel = nameof(FiltersPage) + "." + nameof(TaskDefinitionsLabel);
            public const string DueDateLabel = nameof(FiltersPage) + "." + nameof(DueDateLabel);
            public const string AssignDateLabel = nameof(FiltersPage) + "." + nameof(AssignDateLabel);
            /// <summary>
            /// The key is "FiltersPage.SearchFieldHintLabel", separate from
            /// LanguageChooserUserControl.SearchHintLabel.
            /// </summary>
            public const string SearchFieldHintLabel = nameof(FiltersPage) + "." + nameof(SearchFieldHintLabel);
        }

        /// <summary>
        /// Class contains keys related to Forced logout warning dialog.
        /// </summary>
        public static class ForceLogoutWarningDialog
        {
            /// <summary>
            /// The key is "ForceLogoutWarningDialog.Title", and the next line gives
            /// "ForceLogoutWarningDialog.Message".
            /// </summary>
            public const string Title = nameof(ForceLogoutWarningDialog) + "." + nameof(Title);
            public const string Message = nameof(ForceLogoutWarningDialog) + "." + nameof(Message);
        }

        /// <summary>
        /// Class contains keys related to Forms.
        /// </summary>
        public static class Forms
        {
            /// <summary>
            /// Forms writes the suffix as a literal that matches the field name, giving
            /// "Forms.TabLabel". Renaming the field here does not change the key, whereas it would
            /// for the nameof-built keys.
            /// </summary>
            public const string TabLabel = nameof(Forms) + ".TabLabel";
            /// <summary>
            /// The key is "Forms.UploadButtonLabel", separate from the Tasks upload button keys.
            /// </summary>
            public const string UploadButtonLabel = nameof(Forms) + ".UploadButtonLabel";
            public const string InProgressLabel = nameof(Forms) + ".InProgressLabel";
            public const string CompletedLabel = nameof(Forms) + ".CompletedLabel";
            public const string NotUploadedLabel = nameof(Forms) + ".NotUploadedLabel";
            public const string ViewButtonLabel = nameof(Forms) + ".ViewButtonLabel";
            public const string UploadingLabel = nameof(Forms) + ".UploadingLabel";
            /// <summary>
            /// The key is "Forms.StopUploadButtonLabel". It is separate from
            /// "Upload.StopUploadButtonLabel", which has the same field name.
            /// </summary>
            public const string StopUploadButtonLabel = nameof(Forms) + ".StopUploadButtonLabel";
            public const string AddNewResponseButtonLabel = nameof(Forms) + ".AddNewResponseButtonLabel";
            public const string ExpiresOnLabel = nameof(Forms) + ".ExpiresOnLabel";
            /// <summary>
            /// The response filter keys use the literal "Forms.Responses.Filter." stem, giving
            /// "Forms.Responses.Filter.ResponseLabel" here and "...ResponsesLabel" on the next
            /// line.
            /// </summary>
            public const string ResponsesFilterResponseLabel = nameof(Forms) + ".Responses.Filter.ResponseLabel";
            public const string ResponsesFilterResponsesLabel = nameof(Forms) + ".Responses.Filter.ResponsesLabel";
            public const string ResponsesFilterFoundLabel = nameof(Forms) + ".Responses.Filter.FoundLabel";
            /// <summary>
            /// The key is "Forms.Responses.LimitMessage". The single-response variant on the next
            /// line is its own key.
            /// </summary>
            public const string ResponsesLimitMessage = nameof(Forms) + ".Responses.LimitMessage";
            public const string ResponsesSingleResponseLimitMessage = nameof(Forms) + ".Responses.SingleResponseLimitMessage";
            public const string ResponsesLastChangedPrefix = nameof(Forms) + ".Responses.LastChangedPrefix";
            /// <summary>
            /// The key is "Forms.Responses.DeleteResponseDialogTitle". The message and button keys
            /// on the following lines share the "Forms.Responses." stem.
            /// </summary>
            public const string ResponsesDeleteResponseDialogTitle = nameof(Forms) + ".Responses.DeleteResponseDialogTitle";
            public const string ResponsesDeleteResponseDialogMessage = nameof(Forms) + ".Responses.DeleteResponseDialogMessage";
            public const string ResponsesDeletePermanentlyButtonText = nameof(Forms) + ".Responses.DeletePermanentlyButtonText";
            /// <summary>
            /// The key is "Forms.Responses.InternetRequiredToGetResultsDialogMessage", separate
            /// from Misc.InternetRequiredToWorkWithMessage.
            /// </summary>
            public const string ResponsesInternetRequiredToGetResultsDialogMessage = nameof(Forms) + ".Responses.InternetRequiredToGetResultsDialogMessage";
            /// <summary>
            /// The literal suffix is copied from the field name letter for letter, giving
            /// "Forms.Responses.ErrorGetingResultsDialogMessage". The entry has to use this exact
            /// text.
            /// </summary>
            public const string ResponsesErrorGetingResultsDialogMessage = nameof(Forms) + ".Responses.ErrorGetingResultsDialogMessage";
            public const string ResponsesCannotLoadresultsMessage = nameof(Forms) + ".Responses.CannotLoadresultsMessage";
            /// <summary>
            /// nameof sits between two literals, giving
            /// "Forms.Responses.ShowRecentButtonLabelMessage". The key ends in "Message" although
            /// the field name does not.
            /// </summary>
            public const string ShowRecentButtonLabel = nameof(Forms) + ".Responses." + nameof(ShowRecentButtonLabel) + "Message";
        }

        /// <summary>
        /// Class contains keys related to Gallery control.
        /// </summary>
        public static class Gallery
        {
            /// <summary>
            /// The key is "Gallery.TitleWindowGallery", and the next line gives
            /// "Gallery.TitleWindowEditGallery".
            /// </summary>
            public const string TitleWindowGallery = nameof(Gallery) + "." + nameof(TitleWindowGallery);
            public const string TitleWindowEditGallery = nameof(Gallery) + "." + nameof(TitleWindowEditGallery);
            public const string RotateErrorMessage = nameof(Gallery) + "." + nameof(RotateErrorMessage);
            /// <summary>
            /// The key is "Gallery.ImageIsTooBigErrorMessage". It is a different entry from
            /// "Voting.ImageIsTooBigErrorMessage".
            /// </summary>
            public const string ImageIsTooBigErrorMessage = nameof(Gallery) + "." + nameof(ImageIsTooBigErrorMessage);
            /// <summary>
            /// View buttons add the literal "View." level: "Gallery.View.EditButtonLabel". It is
            /// separate from "VotingPage.EditButtonLabel".
            /// </summary>
            public const string ViewEditButtonLabel = nameof(Gallery) + ".View.EditButtonLabel";
            public const string ViewDownloadButtonLabel = nameof(Gallery) + ".View.DownloadButtonLabel";
            public const string ViewRotateButtonLabel = nameof(Gallery) + ".View.RotateButtonLabel";
            public const string ViewFullScreenButtonLabel = nameof(Gallery) + ".View.FullScreenButtonLabel";
            /// <summary>
            /// Edit controls add the literal "Edit." level, for example
            /// "Gallery.Edit.UndoButtonLabel".
            /// </summary>
            public const string EditUndoButtonLabel = nameof(Gallery) + ".Edit.UndoButtonLabel";
            public const string EditRedoButtonLabel = nameof(Gallery) + ".Edit.RedoButtonLabel";
            public const string EditCropButtonLabel = nameof(Gallery) + ".Edit.CropButtonLabel";
            /// <summary>
            /// The key is "Gallery.Edit.RotateAndFlip". It is separate from the view-mode
            /// "Gallery.View.RotateButtonLabel".
            /// </summary>
            public const string EditRotateAndFlip = nameof(Gallery) + ".Edit.RotateAndFlip";
            public const string EditMarkupImage = nameof(Gallery) + ".Edit.MarkupImage";
            public const string EditSelectColor = nameof(Gallery) + ".Edit.SelectColor";
            public const string EditSelectSize = nameof(Gallery) + ".Edit.SelectSize";
            public const string EditResetAllButtonLabel = nameof(Gallery) + ".Edit.ResetAllButtonLabel";
            public const string EditSaveButtonLabel = nameof(Gallery) + ".Edit.SaveButtonLabel";
            /// <summary>
            /// The key is "Gallery.Edit.CancelButtonLabel". The extra "Edit." level keeps it apart
            /// from the other groups' cancel labels.
            /// </summary>
            public const string EditCancelButtonLabel = nameof(Gallery) + ".Edit.CancelButtonLabel";
        }

        /// <summary>
        /// Class contains keys related to LanguageChooserUserControl.
        /// </summary>
        public static class LanguageChooserUserControl
        {
            /// <summary>
            /// The key is "LanguageChooserUserControl.SearchHintLabel".
            /// </summary>
            public const string SearchHintLabel = nameof(LanguageChooserUserControl) + "." + nameof(SearchHintLabel);
        }

        /// <summary>
        /// Class contains keys related to Login window.
        /// </summary>
        public static class Login
        {
            /// <summary>
            /// The key is "Login.ServerPrefix". The Login keys all take the form class name, dot,
            /// field name.
            /// </summary>
            public const string ServerPrefix = nameof(Login) + "." + nameof(ServerPrefix);
            /// <summary>
            /// The key is "Login.SSOLoginButtonText". It lives under the Login prefix, not under
            /// the separate SSOLogin group that gives "SSOLogin.BackButtonLabel".
            /// </summary>
            public const string SSOLoginButtonText = nameof(Login) + "." + nameof(SSOLoginButtonText);
            public const string SSOLoginErrorDialogTitle = nameof(Login) + "." + nameof(SSOLoginErrorDialogTitle);
            public const string SSOLoginErrorDialogMessage = nameof(Login) + "." + nameof(SSOLoginErrorDialogMessage);
            public const string DefaultLoginButtonText = nameof(Login) + "." + nameof(DefaultLoginButtonText);
            /// <summary>
            /// The key is "Login.OfflineErrorMessage". It is separate from
            /// "Login.ChangeServerOfflineErrorMessage" a few lines below.
            /// </summary>
            public const string OfflineErrorMessage = nameof(Login) + "." + nameof(OfflineErrorMessage);
            public const string InvalidPortalErrorMessage = nameof(Login) + "." + nameof(InvalidPortalErrorMessage);
            public const string ChangeServerOfflineErrorMessage = nameof(Login) + "." + nameof(ChangeServerOfflineErrorMessage);
            /// <summary>
            /// The key is "Login.ChangeButtonLabel", separate from the dialog ChangeButtonLabel
            /// keys.
            /// </summary>
            public const string ChangeButtonLabel = nameof(Login) + "." + nameof(ChangeButtonLabel);
            public const string ForgotPasswordButtonLabel = nameof(Login) + "." + nameof(ForgotPasswordButtonLabel);
            public const string PortalIsNotAllowed = nameof(Login) + "." + nameof(PortalIsNotAllowed);
            public const string LoginOrPasswordIncorrect = nameof(Login) + "." + nameof(LoginOrPasswordIncorrect);
            /// <summary>
            /// The key is "Login.NetworkError".
            /// </summary>
            public const string NetworkError = nameof(Login) + "." + nameof(NetworkError);
        }

        /// <summary>
        /// Class contains keys related to Logout.
        /// </summary>
        public static class Logout
        {
            /// <summary>
            /// The key is "Logout.DialogTitle". It is separate from the DeepLink logout dialog
            /// keys.
            /// </summary>
            public const string DialogTitle = nameof(Logout) + "." + nameof(DialogTitle);
            public const string LogoutButtonLabel = nameof(Logout) + "." + nameof(LogoutButtonLabel);
            public const string CommonMessage = nameof(Logout) + "." + nameof(CommonMessage);
            /// <summary>
            /// The key is "Logout.SyncInProgressMsg", taken from the field name by nameof.
            /// </summary>
            public const string SyncInProgressMsg = nameof(Logout) + "." + nameof(SyncInProgressMsg);
            /// <summary>
            /// The suffix is a literal whose text is not the field name.
            /// nameof(UploadInProgressMsg) would give a different key, so this key has to be edited
            /// here, by hand, to stay aligned with its entry.
            /// </summary>
            public const string UploadInProgressMsg = nameof(Logout) + ".UpploadInProgressMsg";
        }

        /// <summary>
        /// Class contains keys related NoInternetNetExceptionMessages.
        /// </summary>
        public static class Misc
        {
            /// <summary>
            /// The key is "Misc.InternetRequiredToWorkWithMessage", a different entry from the
            /// top-level "InternetConnectionLostErrorMessage".
            /// </summary>
            public const string InternetRequiredToWorkWithMessage = nameof(Misc) + ".InternetRequiredToWorkWithMessage";
        }

        /// <summary>
        /// Class contains keys related to SideBar.
        /// </summary>
        public static class NavPane
        {
            /// <summary>
            /// The key is "NavPane.CustomLinksLabel", and the next line gives "NavPane.HelpLabel".
            /// </summary>
            public const string CustomLinksLabel = nameof(NavPane) + "." + nameof(CustomLinksLabel);
            public const string HelpLabel = nameof(NavPane) + "." + nameof(HelpLabel);
        }

        /// <summary>
        /// Class contains keys related to PasswordChange window.
        /// </summary>
        public static class PasswordChange
        {
            /// <summary>
            /// The key is "PasswordChange.TmpPasswordMessage".
            /// </summary>
            public const string TmpPasswordMessage = nameof(PasswordChange) + "." + nameof(TmpPasswordMessage);
            public const string SavePasswordButtonLabel = nameof(PasswordChange) + "." + nameof(SavePasswordButtonLabel);
            public const string CaseSensitiveMessage = nameof(PasswordChange) + "." + nameof(CaseSensitiveMessage);
            /// <summary>
            /// The key is "PasswordChange.SuccessMessage". PasswordRecovery declares a
            /// SuccessMessage too, and the class prefix keeps the two keys apart.
            /// </summary>
            public const string SuccessMessage = nameof(PasswordChange) + "." + nameof(SuccessMessage);
        }

        /// <summary>
        /// Class contains keys related to PasswordRecovery window.
        /// </summary>
        public static class PasswordRecovery
        {
            /// <summary>
            /// The key is "PasswordRecovery.WelcomeMessage".
            /// </summary>
            public const string WelcomeMessage = nameof(PasswordRecovery) + "." + nameof(WelcomeMessage);
            /// <summary>
            /// The key is "PasswordRecovery.SendTmpPasswordButtonLabel".
            /// </summary>
            public const string SendTmpPasswordButtonLabel = nameof(PasswordRecovery) + "." + nameof(SendTmpPasswordButtonLabel);
            public const string SuccessMessage = nameof(PasswordRecovery) + "." + nameof(SuccessMessage);
            /// <summary>
            /// The key is "PasswordRecovery.ErrorMessage". It is separate from
            /// "ServerChange.ErrorMessage".
            /// </summary>
            public const string ErrorMessage = nameof(PasswordRecovery) + "." + nameof(ErrorMessage);
        }

        /// <summary>
        /// Class contains keys related to ReassignTask dialog.
        /// </summary>
        public static class ReassignTaskDialog
        {
            /// <summary>
            /// The key is "ReassignTaskDialog.SearchHere".
            /// </summary>
            public const string SearchHere = nameof(ReassignTaskDialog) + "." + nameof(SearchHere);
            public const string ChangeAssignee = nameof(ReassignTaskDialog) + "." + nameof(ChangeAssignee);
            public const string DialogTitle = nameof(ReassignTaskDialog) + "." + nameof(DialogTitle);
            /// <summary>
            /// The confirmation text is split across two keys,
            /// "ReassignTaskDialog.ConfirmMessagePart1" and "...Part2". UnassignDialog has fields
            /// of the same names under its own prefix.
            /// </summary>
            public const string ConfirmMessagePart1 = nameof(ReassignTaskDialog) + "." + nameof(ConfirmMessagePart1);
            public const string ConfirmMessagePart2 = nameof(ReassignTaskDialog) + "." + nameof(ConfirmMessagePart2);
            /// <summary>
            /// The key is "ReassignTaskDialog.ReassignButtonLabel". It is separate from the Tasks
            /// toolbar, details and context-menu reassign keys.
            /// </summary>
            public const string ReassignButtonLabel = nameof(ReassignTaskDialog) + "." + nameof(ReassignButtonLabel);
            public const string CancelButtonLabel = nameof(ReassignTaskDialog) + "." + nameof(CancelButtonLabel);
            /// <summary>
            /// The key is "ReassignTaskDialog.AppliedFilters", and the next line gives
            /// "ReassignTaskDialog.ClearAllButtonLabel".
            /// </summary>
            public const string AppliedFilters = nameof(ReassignTaskDialog) + "." + nameof(AppliedFilters);
            public const string ClearAllButtonLabel = nameof(ReassignTaskDialog) + "." + nameof(ClearAllButtonLabel);
        }

        /// <summary>
        /// Class contains keys related to SSO login page.
        /// </summary>
        public static class SSOLogin
        {
            /// <summary>
            /// The key is "SSOLogin.BackButtonLabel". It is the only constant in its class.
            /// </summary>
            public const string BackButtonLabel = nameof(SSOLogin) + "." + nameof(BackButtonLabel);
        }

        /// <summary>
        /// Class contains keys related to Server changes page.
        /// </summary>
        public static class ServerChange
        {
            /// <summary>
            /// The key is "ServerChange.ServerUrlRequiredLabel". It is separate from
            /// DeepLinkParser.ServerUrlNotFound.
            /// </summary>
            public const string ServerUrlRequiredLabel = nameof(ServerChange) + "." + nameof(ServerUrlRequiredLabel);
            public const string ErrorMessage = nameof(ServerChange) + "." + nameof(ErrorMessage);
        }

        /// <summary>
        /// Class contains keys related to Settings page.
        /// </summary>
        public static class Settings
        {
            /// <summary>
            /// This key is nameof of the class alone, so it is just "Settings", with no dot. It
            /// cannot clash with any "Settings.X" key below.
            /// </summary>
            public const string Label = nameof(Settings);
            /// <summary>
            /// The key is "Settings.AppInfoLabel". The remaining Settings keys use the same form
            /// unless noted.
            /// </summary>
            public const string AppInfoLabel = nameof(Settings) + "." + nameof(AppInfoLabel);
            public const string LastUploadLabel = nameof(Settings) + "." + nameof(LastUploadLabel);
            public const string LastDownloadLabel = nameof(Settings) + "." + nameof(LastDownloadLabel);
            public const string AppVersionLabel = nameof(Settings) + "." + nameof(AppVersionLabel);
            /// <summary>
            /// The key is "Settings.UpdateAvailableLabel". It is separate from the AppUpdateDialog
            /// keys, which use the no-dot form.
            /// </summary>
            public const string UpdateAvailableLabel = nameof(Settings) + "." + nameof(UpdateAvailableLabel);
            public const string VersionIsUpToDateLabel = nameof(Settings) + "." + nameof(VersionIsUpToDateLabel);
            public const string CheckForUpdateFailedLabel = nameof(Settings) + "." + nameof(CheckForUpdateFailedLabel);
            /// <summary>
            /// The key is "Settings.InstallUpdateLabel", separate from
            /// "AppUpdateDialogInstallUpdate".
            /// </summary>
            public const string InstallUpdateLabel = nameof(Settings) + "." + nameof(InstallUpdateLabel);
            public const string DataSettingsLabel = nameof(Settings) + "." + nameof(DataSettingsLabel);
            /// <summary>
            /// The key is "Settings.ForceFullSyncLabel". Its description is a separate key on the
            /// next line.
            /// </summary>
            public const string ForceFullSyncLabel = nameof(Settings) + "." + nameof(ForceFullSyncLabel);
            public const string ForceFullSyncDescription = nameof(Settings) + "." + nameof(ForceFullSyncDescription);
            /// <summary>
            /// The key is "Settings.UploadWhenOnlineLabel", paired with
            /// "Settings.UploadWhenOnlineDescription".
            /// </summary>
            public const string UploadWhenOnlineLabel = nameof(Settings) + "." + nameof(UploadWhenOnlineLabel);
            public const string UploadWhenOnlineDescription = nameof(Settings) + "." + nameof(UploadWhenOnlineDescription);
            public const string AutoSaveDataLabel = nameof(Settings) + "." + nameof(AutoSaveDataLabel);
            public const string LanguageLabel = nameof(Settings) + "." + nameof(LanguageLabel);
            /// <summary>
            /// The key is "Settings.EnglishLabel", taken from the field name.
            /// </summary>
            public const string EnglishLabel = nameof(Settings) + "." + nameof(EnglishLabel);
            public const string HaveQuestionLabel = nameof(Settings) + "." + nameof(HaveQuestionLabel);
            /// <summary>
            /// The toggle states are two keys, "Settings.ToggleOnLabel" and
            /// "Settings.ToggleOffLabel".
            /// </summary>
            public const string ToggleOnLabel = nameof(Settings) + "." + nameof(ToggleOnLabel);
            public const string ToggleOffLabel = nameof(Settings) + "." + nameof(ToggleOffLabel);
            /// <summary>
            /// The field name starts with PasswordRecovery, but the literal suffix does not. The
            /// key is "Settings.SyncHistoryLabel", and nothing links it to the PasswordRecovery
            /// class.
            /// </summary>
            public const string PasswordRecoverySyncHistoryLabel = nameof(Settings) + ".SyncHistoryLabel";
            /// <summary>
            /// The key is "Settings.ChangeLanguageTextLabel1"; its companion on the next line ends
            /// in "2".
            /// </summary>
            public const string ChangeLanguageTextLabel1 = nameof(Settings) + "." + nameof(ChangeLanguageTextLabel1);
            public const string ChangeLanguageTextLabel2 = nameof(Settings) + "." + nameof(ChangeLanguageTextLabel2);

            /// <summary>
            /// The key is "Settings.FailedSyncRecommendedMessage", and the next line gives
            /// "Settings.CancelledSyncRecommendedMessage".
            /// </summary>
            public const string FailedSyncRecommendedMessage = nameof(Settings) + "." + nameof(FailedSyncRecommendedMessage);
            public const string CancelledSyncRecommendedMessage = nameof(Settings) + "." + nameof(CancelledSyncRecommendedMessage);
        }

        /// <summary>
        /// Class contains keys related to converter sync stage to readable.
        /// </summary>
        public static class SyncStageToReadableConverter
        {
            /// <summary>
            /// The key is "SyncStageToReadableConverter.Uploading". It is separate from
            /// "Tasks.SyncCallout.Uploading", which has a similar name.
            /// </summary>
            public const string Uploading = nameof(SyncStageToReadableConverter) + "." + nameof(Uploading);
            public const string SettingUp = nameof(SyncStageToReadableConverter) + "." + nameof(SettingUp);
            /// <summary>
            /// The key is "SyncStageToReadableConverter.Downloading".
            /// </summary>
            public const string Downloading = nameof(SyncStageToReadableConverter) + "." + nameof(Downloading);
        }

        /// <summary>
        /// Class contains keys related to Tasks.
        /// </summary>
        public static class Tasks
        {
            /// <summary>
            /// Like Forms, these keys write the suffix as a literal, so "Tasks.TabLabel" stays
            /// fixed if the field is renamed.
            /// </summary>
            public const string TabLabel = nameof(Tasks) + ".TabLabel";
            public const string AllTasksLabel = nameof(Tasks) + ".AllTasksLabel";
            public const string AllTasksPrefixLabel = nameof(Tasks) + ".AllTasksPrefixLabel";
            /// <summary>
            /// The key is "Tasks.ShowEmptyTDLabel", and the hide counterpart is
            /// "Tasks.HideEmptyTDLabel".
            /// </summary>
            public const string ShowEmptyTDLabel = nameof(Tasks) + ".ShowEmptyTDLabel";
            public const string HideEmptyTDLabel = nameof(Tasks) + ".HideEmptyTDLabel";
            public const string SummaryColumnLabel = nameof(Tasks) + ".SummaryColumnLabel";
            /// <summary>
            /// Built with nameof, so the key is "Tasks." followed by the field name exactly as
            /// spelled. Renaming this field changes the key.
            /// </summary>
            public const string MultipleUnassignReassingTasksLabel = nameof(Tasks) + "." + nameof(MultipleUnassignReassingTasksLabel);
            /// <summary>
            /// The key is "Tasks.SelectedTasksCounterLabel".
            /// </summary>
            public const string SelectedTasksCounterLabel = nameof(Tasks) + "." + nameof(SelectedTasksCounterLabel);
            /// <summary>
            /// The team-empty text is split across "Tasks.TeamTasksEmptyScreenText1" and
            /// "...Text2".
            /// </summary>
            public const string TeamTasksEmptyScreenText1 = nameof(Tasks) + ".TeamTasksEmptyScreenText1";
            public const string TeamTasksEmptyScreenText2 = nameof(Tasks) + ".TeamTasksEmptyScreenText2";
            public const string TeamTasksTDNoLongerAvailable = nameof(Tasks) + ".TeamTasksTDNoLongerAvailable";
            /// <summary>
            /// The key is "Tasks.QuickFilter.Open". It shares its field name with
            /// FiltersPage.QuickFilterOpen, but the two resolve to different keys.
            /// </summary>
            public const string QuickFilterOpen = nameof(Tasks) + ".QuickFilter.Open";
            public const string QuickFilterUnread = nameof(Tasks) + ".QuickFilter.Unread";
            public const string QuickFilterNotUploaded = nameof(Tasks) + ".QuickFilter.NotUploaded";
            public const string QuickFilterOverdue = nameof(Tasks) + ".QuickFilter.Overdue";

            /// <summary>
            /// The key is "Tasks.CardsViewButtonLabel", and the next line gives
            /// "Tasks.TableViewButtonLabel".
            /// </summary>
            public const string CardsViewButtonLabel = nameof(Tasks) + "." + nameof(CardsViewButtonLabel);
            public const string TableViewButtonLabel = nameof(Tasks) + "." + nameof(TableViewButtonLabel);

            /// <summary>
            /// Tasks has no member called ToolBar, so nameof(ToolBar) binds to the nested
            /// ResourceKeys.ToolBar class and gives "ToolBar". The key is
            /// "Tasks.ToolBar.ReassignButtonLabel", and renaming that class would change every key
            /// in this block.
            /// </summary>
            public const string ToolBarReassignButtonLabel = nameof(Tasks) + "." + nameof(ToolBar) + ".ReassignButtonLabel";
            public const string ToolBarUnassignButtonLabel = nameof(Tasks) + "." + nameof(ToolBar) + ".UnassignButtonLabel";
            public const string ToolBarChangeStatusButtonLabel = nameof(Tasks) + "." + nameof(ToolBar) + ".ChangeStatusButtonLabel";
            public const string ToolBarChangeDueDateButtonLabel = nameof(Tasks) + "." + nameof(ToolBar) + ".ChangeDueDateButtonLabel";
            public const string ToolBarUploadButtonLabel = nameof(Tasks) + "." + nameof(ToolBar) + ".UploadButtonLabel";
            /// <summary>
            /// The key is "Tasks.ToolBar.PinButtonLabel". These toolbar keys do not share the
            /// "TopToolBar." prefix that the ToolBar class uses for its own constants.
            /// </summary>
            public const string ToolBarPinButtonLabel = nameof(Tasks) + "." + nameof(ToolBar) + ".PinButtonLabel";
            public const string ToolBarUnpinButtonLabel = nameof(Tasks) + "." + nameof(ToolBar) + ".UnpinButtonLabel";

            /// <summary>
            /// Sort labels use the literal "SortControl." level: "Tasks.SortControl.SummaryLabel".
            /// </summary>
            public const string SortControlSummaryLabel = nameof(Tasks) + ".SortControl.SummaryLabel";
            public const string SortControlTypeLabel = nameof(Tasks) + ".SortControl.TypeLabel";
            public const string SortControlStatusLabel = nameof(Tasks) + ".SortControl.StatusLabel";
            public const string SortControlDueDateLabel = nameof(Tasks) + ".SortControl.DueDateLabel";
            public const string SortControlAssignDateLabel = nameof(Tasks) + ".SortControl.AssignDateLabel";
            public const string SortControlUploadedLabel = nameof(Tasks) + ".SortControl.UploadedLabel";
            public const string SortControlUnreadLabel = nameof(Tasks) + ".SortControl.UnreadLabel";
            /// <summary>
            /// This one is built with nameof and has no SortControl level. The key is
            /// "Tasks.SortContentInTableHeaderLabel".
            /// </summary>
            public const string SortContentInTableHeaderLabel = nameof(Tasks) + "." + nameof(SortContentInTableHeaderLabel);

            /// <summary>
            /// Card view keys use the literal "CardView." level, for example
            /// "Tasks.CardView.UnreadLabel".
            /// </summary>
            public const string CardViewUnreadLabel = nameof(Tasks) + ".CardView.UnreadLabel";
            public const string CardViewUnassignedLabel = nameof(Tasks) + ".CardView.UnassignedLabel";
            public const string CardViewDueDateLabel = nameof(Tasks) + ".CardView.DueDateLabel";
            public const string CardViewStatusLabel = nameof(Tasks) + ".CardView.StatusLabel";
            public const string CardViewUploadedLabel = nameof(Tasks) + ".CardView.UploadedLabel";
            public const string CardViewFillOutFormButtonLabel = nameof(Tasks) + ".CardView.FillOutFormButtonLabel";
            public const string CardViewViewFormButtonLabel = nameof(Tasks) + ".CardView.ViewFormButtonLabel";
            public const string CardViewChangeStatusButtonLabel = nameof(Tasks) + ".CardView.ChangeStatusButtonLabel";
            public const string CardViewUploadButtonLabel = nameof(Tasks) + ".CardView.UploadButtonLabel";
            public const string CardViewUploadingLabel = nameof(Tasks) + ".CardView.UploadingLabel";
            public const string CardViewStopButtonLabel = nameof(Tasks) + ".CardView.StopButtonLabel";
            /// <summary>
            /// The uploaded-state values are three keys under the card view,
            /// "Tasks.CardView.UploadedStatusYesLabel", "...NoLabel" and "...FailedLabel".
            /// </summary>
            public const string CardViewUploadedStatusYesLabel = nameof(Tasks) + ".CardView.UploadedStatusYesLabel";
            public const string CardViewUploadedStatusNoLabel = nameof(Tasks) + ".CardView.UploadedStatusNoLabel";
            public const string CardViewUploadedStatusFailedLabel = nameof(Tasks) + ".CardView.UploadedStatusFailedLabel";

            /// <summary>
            /// The "TaskDetails." level differs from the "Details." level used further down.
            /// "Tasks.TaskDetails.UploadedStatusYesLabel" and "Tasks.Details.UploadedLabel" are
            /// unrelated keys.
            /// </summary>
            public const string TaskDetailsUploadedStatusYesLabel = nameof(Tasks) + ".TaskDetails.UploadedStatusYesLabel";
            public const string TaskDetailsUploadedStatusNoLabel = nameof(Tasks) + ".TaskDetails.UploadedStatusNoLabel";
            public const string TaskDetailsUploadedStatusFailedLabel = nameof(Tasks) + ".TaskDetails.UploadedStatusFailedLabel";

            /// <summary>
            /// Context menu items sit under "Tasks.TableView.ContextMenu.", for example
            /// "Tasks.TableView.ContextMenu.Select".
            /// </summary>
            public const string TableViewContextMenuSelect = nameof(Tasks) + ".TableView.ContextMenu.Select";
            public const string TableViewContextMenuReassign = nameof(Tasks) + ".TableView.ContextMenu.Reassign";
            public const string TableViewContextMenuUnassign = nameof(Tasks) + ".TableView.ContextMenu.Unassign";
            public const string TableViewContextMenuChangeStatus = nameof(Tasks) + ".TableView.ContextMenu.ChangeStatus";
            public const string TableViewContextMenuChangeDueDate = nameof(Tasks) + ".TableView.ContextMenu.ChangeDueDate";
            public const string TableViewContextMenuUpload = nameof(Tasks) + ".TableView.ContextMenu.Upload";
            /// <summary>
            /// The key is "Tasks.TableView.ContextMenu.Pin". It is separate from the toolbar's
            /// "Tasks.ToolBar.PinButtonLabel".
            /// </summary>
            public const string TableViewContextMenuPin = nameof(Tasks) + ".TableView.ContextMenu.Pin";
            public const string TableViewContextMenuUnpin = nameof(Tasks) + ".TableView.ContextMenu.Unpin";

            /// <summary>
            /// Table column headers sit under "Tasks.TableView.Header.", for example
            /// "Tasks.TableView.Header.Type".
            /// </summary>
            public const string TableViewHeaderType = nameof(Tasks) + ".TableView.Header.Type";
            public const string TableViewHeaderStatus = nameof(Tasks) + ".TableView.Header.Status";
            public const string TableViewHeaderDueDate = nameof(Tasks) + ".TableView.Header.DueDate";
            public const string TableViewHeaderUploaded = nameof(Tasks) + ".TableView.Header.Uploaded";
            public const string TableViewHeaderAssignDate = nameof(Tasks) + ".TableView.Header.AssignDate";
            public const string TableViewHeaderAssignee = nameof(Tasks) + ".TableView.Header.Assignee";

            /// <summary>
            /// The details panel keys sit under "Tasks.Details.", for example
            /// "Tasks.Details.DueDateLabel".
            /// </summary>
            public const string DetailsDueDateLabel = nameof(Tasks) + ".Details.DueDateLabel";
            public const string DetailsStatusLabel = nameof(Tasks) + ".Details.StatusLabel";
            public const string DetailsUploadedLabel = nameof(Tasks) + ".Details.UploadedLabel";
            public const string DetailsAssigneeLabel = nameof(Tasks) + ".Details.AssigneeLabel";
            public const string DetailsCreatedByLabel = nameof(Tasks) + ".Details.CreatedByLabel";
            public const string DetailsAssignedOnLabel = nameof(Tasks) + ".Details.AssignedOnLabel";
            /// <summary>
            /// The key is "Tasks.Details.FillOutFormButtonLabel". It is separate from the card view
            /// key of the same name.
            /// </summary>
            public const string DetailsFillOutFormButtonLabel = nameof(Tasks) + ".Details.FillOutFormButtonLabel";
            public const string DetailsViewFormButtonLabel = nameof(Tasks) + ".Details.ViewFormButtonLabel";
            public const string DetailsChangeStatusButtonLabel = nameof(Tasks) + ".Details.ChangeStatusButtonLabel";
            public const string DetailsReassignButtonLabel = nameof(Tasks) + ".Details.ReassignButtonLabel";
            public const string DetailsUnassignButtonLabel = nameof(Tasks) + ".Details.UnassignButtonLabel";
            public const string DetailsChangeDueDateButtonLabel = nameof(Tasks) + ".Details.ChangeDueDateButtonLabel";
            public const string DetailsUploadButtonLabel = nameof(Tasks) + ".Details.UploadButtonLabel";

            /// <summary>
            /// History keys sit under "Tasks.History.", for example
            /// "Tasks.History.DescriptionFieldLabel".
            /// </summary>
            public const string HistoryDescriptionFieldLabel = nameof(Tasks) + ".History.DescriptionFieldLabel";
            public const string HistoryAssigneeFieldLabel = nameof(Tasks) + ".History.AssigneeFieldLabel";
            public const string HistoryChangedToLabel = nameof(Tasks) + ".History.ChangedToLabel";
            public const string HistoryPreviousLabel = nameof(Tasks) + ".History.PreviousLabel";
            /// <summary>
            /// The key is "Tasks.History.Property".
            /// </summary>
            public const string HistoryProperty = nameof(Tasks) + ".History.Property";

            /// <summary>
            /// Sync callout texts sit under "Tasks.SyncCallout.", for example
            /// "Tasks.SyncCallout.Synchronizing".
            /// </summary>
            public const string SyncCalloutSynchronizing = nameof(Tasks) + ".SyncCallout.Synchronizing";
            public const string SyncCalloutUpdatingSettings = nameof(Tasks) + ".SyncCallout.UpdatingSettings";
            public const string SyncCalloutDownloading = nameof(Tasks) + ".SyncCallout.Downloading";
            public const string SyncCalloutUploading = nameof(Tasks) + ".SyncCallout.Uploading";
            public const string SyncCalloutStopSyncButtonLabel = nameof(Tasks) + ".SyncCallout.StopSyncButtonLabel";
            /// <summary>
            /// Success, fail and cancel outcomes are three separate keys:
            /// "Tasks.SyncCallout.SyncSuccessMessage", "...SyncFailMessage" and
            /// "...SyncCancelMessage".
            /// </summary>
            public const string SyncCalloutSyncSuccessMessage = nameof(Tasks) + ".SyncCallout.SyncSuccessMessage";
            public const string SyncCalloutSyncFailMessage = nameof(Tasks) + ".SyncCallout.SyncFailMessage";
            public const string SyncCalloutSyncCancelMessage = nameof(Tasks) + ".SyncCallout.SyncCancelMessage";
            /// <summary>
            /// The key is "Tasks.SyncCallout.StopSyncDialogTitle". It is separate from
            /// "Upload.StopUploadAllDialogTitle".
            /// </summary>
            public const string SyncCalloutStopSyncDialogTitle = nameof(Tasks) + ".SyncCallout.StopSyncDialogTitle";
            public const string SyncCalloutStopSyncDialogMessage = nameof(Tasks) + ".SyncCallout.StopSyncDialogMessage";

            /// <summary>
            /// The stage keys share the "Tasks.SyncCallout." stem and end in "Stage", for example
            /// "Tasks.SyncCallout.UpdatingSettingsStage". This keeps them apart from
            /// "Tasks.SyncCallout.UpdatingSettings".
            /// </summary>
            public const string SyncCalloutUpdatingSettingsStage = nameof(Tasks) + ".SyncCallout.UpdatingSettingsStage";
            public const string SyncCalloutCleaningUpStage = nameof(Tasks) + ".SyncCallout.CleaningUpStage";
            public const string SyncCalloutTaskDefinitionsStage = nameof(Tasks) + ".SyncCallout.TaskDefinitionsStage";
            public const string SyncCalloutTasksStage = nameof(Tasks) + ".SyncCallout.TasksStage";
            /// <summary>
            /// The key is "Tasks.SyncCallout.FormsAndItsDependenciesStage".
            /// </summary>
            public const string SyncCalloutFormsAndItsDependenciesStage = nameof(Tasks) + ".SyncCallout.FormsAndItsDependenciesStage";

            /// <summary>
            /// The field name is split at "Management", giving
            /// "Tasks.Management.ViewRBRErrorHeaderLabel" rather than a flat suffix.
            /// </summary>
            public const string ManagementViewRBRErrorHeaderLabel = nameof(Tasks) + ".Management.ViewRBRErrorHeaderLabel";
            public const string ManagementViewRBRErrorTextLabel = nameof(Tasks) + ".Management.ViewRBRErrorTextLabel";

            /// <summary>
            /// The key is "Tasks.SyncRequired", built with nameof.
            /// </summary>
            public const string SyncRequired = nameof(Tasks) + "." + nameof(SyncRequired);
            /// <summary>
            /// The key is "Tasks.BulkActions.PanelDefaultMessage", built under the literal
            /// "BulkActions." level.
            /// </summary>
            public const string BulkActionsPanelDefaultMessage = nameof(Tasks) + ".BulkActions.PanelDefaultMessage";
            /// <summary>
            /// The literal suffix drops the field's trailing "Message", giving
            /// "Tasks.BulkActions.PanelDifferentTDsSelected".
            /// </summary>
            public const string BulkActionsPanelDifferentTDsSelectedMessage = nameof(Tasks) + ".BulkActions.PanelDifferentTDsSelected";
            /// <summary>
            /// The literal suffix drops the field's "Panel" segment, giving
            /// "Tasks.BulkActions.NoActionsAvaiableMessage". Field name and key are not
            /// interchangeable.
            /// </summary>
            public const string BulkActionsPanelNoActionsAvaiableMessage = nameof(Tasks) + ".BulkActions.NoActionsAvaiableMessage";
            /// <summary>
            /// The key is "Tasks.BulkActions.CancellationDialogTitle". It is separate from
            /// Toast.BulkTasksActionCancellation.
            /// </summary>
            public const string BulkActionsCancellationDialogTitle = nameof(Tasks) + ".BulkActions.CancellationDialogTitle";
        }

        /// <summary>
        /// Class contains keys related converter sort field to readable.
        /// </summary>
        public static class TasksSortFieldToReadableConverter
        {
            /// <summary>
            /// The key is "TasksSortFieldToReadableConverter.AssignDate". It is separate from the
            /// Tasks sort control and table header keys with similar names.
            /// </summary>
            public const string AssignDate = nameof(TasksSortFieldToReadableConverter) + "." + nameof(AssignDate);
            public const string Assignee = nameof(TasksSortFieldToReadableConverter) + "." + nameof(Assignee);
            public const string DueDate = nameof(TasksSortFieldToReadableConverter) + "." + nameof(DueDate);
            /// <summary>
            /// The key is "TasksSortFieldToReadableConverter.ReadUnread".
            /// </summary>
            public const string ReadUnread = nameof(TasksSortFieldToReadableConverter) + "." + nameof(ReadUnread);
            public const string Uploaded = nameof(TasksSortFieldToReadableConverter) + "." + nameof(Uploaded);
            public const string TaskStatus = nameof(TasksSortFieldToReadableConverter) + "." + nameof(TaskStatus);
            public const string TaskType = nameof(TasksSortFieldToReadableConverter) + "." + nameof(TaskType);
            /// <summary>
            /// The key is "TasksSortFieldToReadableConverter.TaskSummary".
            /// </summary>
            public const string TaskSummary = nameof(TasksSortFieldToReadableConverter) + "." + nameof(TaskSummary);
        }

        /// <summary>
        /// Class contains keys related to Toast notifications.
        /// </summary>
        public static class Toast
        {
            /// <summary>
            /// Toast keys are "Toast." plus the field name, for example
            /// "Toast.DefaultSuccessNotificationMessage".
            /// </summary>
            public const string DefaultSuccessNotificationMessage = nameof(Toast) + "." + nameof(DefaultSuccessNotificationMessage);
            public const string DefaultFailNotificationMessage = nameof(Toast) + "." + nameof(DefaultFailNotificationMessage);
            /// <summary>
            /// The multiple-item defaults are separate keys from the single ones, for example
            /// "Toast.DefaultMultipleSuccessNotificationMessage".
            /// </summary>
            public const string DefaultMultipleSuccessNotificationMessage = nameof(Toast) + "." + nameof(DefaultMultipleSuccessNotificationMessage);
            public const string DefaultMultipleFailNotificationMessage = nameof(Toast) + "." + nameof(DefaultMultipleFailNotificationMessage);

            /// <summary>
            /// The key is "Toast.TaskStatusChangedSuccessfullyMessage".
            /// </summary>
            public const string TaskStatusChangedSuccessfullyMessage = nameof(Toast) + "." + nameof(TaskStatusChangedSuccessfullyMessage);
            /// <summary>
            /// Most toast outcomes come as a pair, a plain message and a "GroupingMessage" key such
            /// as "Toast.TaskSuccessfullyUploadedGroupingMessage". Each member of a pair has to
            /// have its own entry.
            /// </summary>
            public const string TaskSuccessfullyUploadedMessage = nameof(Toast) + "." + nameof(TaskSuccessfullyUploadedMessage);
            public const string TaskSuccessfullyUploadedGroupingMessage = nameof(Toast) + "." + nameof(TaskSuccessfullyUploadedGroupingMessage);
            public const string TaskUploadFailedMessage = nameof(Toast) + "." + nameof(TaskUploadFailedMessage);
            public const string TaskUploadFailedGroupingMessage = nameof(Toast) + "." + nameof(TaskUploadFailedGroupingMessage);
            /// <summary>
            /// The key is "Toast.TaskUploadCancelledMessage", paired with
            /// "Toast.TaskUploadCancelledGroupingMessage".
            /// </summary>
            public const string TaskUploadCancelledMessage = nameof(Toast) + "." + nameof(TaskUploadCancelledMessage);
            public const string TaskUploadCancelledGroupingMessage = nameof(Toast) + "." + nameof(TaskUploadCancelledGroupingMessage);

            /// <summary>
            /// The key is "Toast.RecentItemSuccessfullyCreatedMessage".
            /// </summary>
            public const string RecentItemSuccessfullyCreatedMessage = nameof(Toast) + "." + nameof(RecentItemSuccessfullyCreatedMessage);
            /// <summary>
            /// nameof copies the field name exactly, so the key is "Toast." followed by this
            /// identifier as spelled. The entry must use the same letters.
            /// </summary>
            public const string RecentItemSuccessfullySavedButFilterdOutMessage = nameof(Toast) + "." + nameof(RecentItemSuccessfullySavedButFilterdOutMessage);
            /// <summary>
            /// The missing spaces around + change nothing. The key is still
            /// "Toast.RecentItemSuccessfullyCreatedButFilteredOutMessage".
            /// </summary>
            public const string RecentItemSuccessfullyCreatedButFilteredOutMessage = nameof(Toast) + "."+ nameof(RecentItemSuccessfullyCreatedButFilteredOutMessage);
            public const string RecentItemSuccessfullyCreatedManuallyButFilteredOutMessage = nameof(Toast) + "."+ nameof(RecentItemSuccessfullyCreatedManuallyButFilteredOutMessage);
            
            /// <summary>
            /// The key is "Toast.ResponseSuccessfullySubmittedMessage". The "ButFilteredOut"
            /// variant on the next line is a separate key.
            /// </summary>
            public const string ResponseSuccessfullySubmittedMessage = nameof(Toast) + "." + nameof(ResponseSuccessfullySubmittedMessage);
            public const string ResponseSuccessfullySubmittedButFilteredOutMessage = nameof(Toast) + "." + nameof(ResponseSuccessfullySubmittedButFilteredOutMessage);
            /// <summary>
            /// The key is "Toast.ResponseSuccessfullyCreatedMessage".
            /// </summary>
            public const string ResponseSuccessfullyCreatedMessage = nameof(Toast) + "." + nameof(ResponseSuccessfullyCreatedMessage);
            public const string ResponseSuccessfullyCreatedButFilteredOutMessage = nameof(Toast) + "." + nameof(ResponseSuccessfullyCreatedButFilteredOutMessage);
            public const string ResponseSuccessfullySubmittedGroupingMessage = nameof(Toast) + "." + nameof(ResponseSuccessfullySubmittedGroupingMessage);

            /// <summary>
            /// The delete outcomes are four keys, a success and a failure, each with its own
            /// grouping variant.
            /// </summary>
            public const string ResponseSuccessfullyDeletedMessage = nameof(Toast) + "." + nameof(ResponseSuccessfullyDeletedMessage);
            public const string ResponseSuccessfullyDeletedGroupingMessage = nameof(Toast) + "." + nameof(ResponseSuccessfullyDeletedGroupingMessage);
            public const string ResponseDeleteFailedMessage = nameof(Toast) + "." + nameof(ResponseDeleteFailedMessage);
            public const string ResponseDeleteFailedGroupingMessage = nameof(Toast) + "." + nameof(ResponseDeleteFailedGroupingMessage);

            /// <summary>
            /// The copy outcomes are six keys, covering success, failure and cancel, each with a
            /// grouping variant.
            /// </summary>
            public const string ResponseSuccessfullyCopiedMessage = nameof(Toast) + "." + nameof(ResponseSuccessfullyCopiedMessage);
            public const string ResponseSuccessfullyCopiedGroupingMessage = nameof(Toast) + "." + nameof(ResponseSuccessfullyCopiedGroupingMessage);
            public const string ResponseCopyFailedMessage = nameof(Toast) + "." + nameof(ResponseCopyFailedMessage);
            public const string ResponseCopyFailedGroupingMessage = nameof(Toast) + "." + nameof(ResponseCopyFailedGroupingMessage);
            public const string ResponseCopyCancelledMessage = nameof(Toast) + "." + nameof(ResponseCopyCancelledMessage);
            public const string ResponseCopyCancelledGroupingMessage = nameof(Toast) + "." + nameof(ResponseCopyCancelledGroupingMessage);

            /// <summary>
            /// The upload outcomes follow the same six-key layout as copy, for example
            /// "Toast.ResponseSuccessfullyUploadedMessage".
            /// </summary>
            public const string ResponseSuccessfullyUploadedMessage = nameof(Toast) + "." + nameof(ResponseSuccessfullyUploadedMessage);
            public const string ResponseSuccessfullyUploadedGroupingMessage = nameof(Toast) + "." + nameof(ResponseSuccessfullyUploadedGroupingMessage);
            public const string ResponseUploadFailedMessage = nameof(Toast) + "." + nameof(ResponseUploadFailedMessage);
            public const string ResponseUploadFailedGroupingMessage = nameof(Toast) + "." + nameof(ResponseUploadFailedGroupingMessage);
            public const string ResponseUploadCancelledMessage = nameof(Toast) + "." + nameof(ResponseUploadCancelledMessage);
            public const string ResponseUploadCancelledGroupingMessage = nameof(Toast) + "." + nameof(ResponseUploadCancelledGroupingMessage);

            /// <summary>
            /// The key is "Toast.ResponseSuccessfullyChangedMessage".
            /// </summary>
            public const string ResponseSuccessfullyChangedMessage = nameof(Toast) + "." + nameof(ResponseSuccessfullyChangedMessage);
            public const string ResponseSuccessfullyChangedButFilteredOutMessage = nameof(Toast) + "." + nameof(ResponseSuccessfullyChangedButFilteredOutMessage);
            /// <summary>
            /// The key is "Toast.ResponseTaskSuccessfullyChangedButFilteredOutMessage". It is
            /// separate from the Response-only variant on the line above.
            /// </summary>
            public const string ResponseTaskSuccessfullyChangedButFilteredOutMessage = nameof(Toast) + "." + nameof(ResponseTaskSuccessfullyChangedButFilteredOutMessage);

            /// <summary>
            /// The deep-link toasts come in pairs of message and grouping key, for example
            /// "Toast.DeepLinkServerNotFoundMessage" and
            /// "Toast.DeepLinkServerNotFoundGroupingMessage".
            /// </summary>
            public const string DeepLinkServerNotFoundMessage = nameof(Toast) + "." + nameof(DeepLinkServerNotFoundMessage);
            public const string DeepLinkServerNotFoundGroupingMessage = nameof(Toast) + "." + nameof(DeepLinkServerNotFoundGroupingMessage);
            public const string DeepLinkPortalNotFoundMessage = nameof(Toast) + "." + nameof(DeepLinkPortalNotFoundMessage);
            public const string DeepLinkPortalNotFoundGroupingMessage = nameof(Toast) + "." + nameof(DeepLinkPortalNotFoundGroupingMessage);
            /// <summary>
            /// The key is "Toast.DeepLinkPortalIsNotAvailableOfflineMessage". It is separate from
            /// "BusinessLayer.PortalIsNotAvailableOfflineErrorMessage".
            /// </summary>
            public const string DeepLinkPortalIsNotAvailableOfflineMessage = nameof(Toast) + "." + nameof(DeepLinkPortalIsNotAvailableOfflineMessage);
            public const string DeepLinkPortalIsNotAvailableOfflineGroupingMessage = nameof(Toast) + "." + nameof(DeepLinkPortalIsNotAvailableOfflineGroupingMessage);
            public const string DeepLinkCannotBeProcessedDueToSyncInProgressMessage = nameof(Toast) + "." + nameof(DeepLinkCannotBeProcessedDueToSyncInProgressMessage);
            public const string DeepLinkCannotBeProcessedDueToSyncInProgressGroupingMessage = nameof(Toast) + "." + nameof(DeepLinkCannotBeProcessedDueToSyncInProgressGroupingMessage);
            /// <summary>
            /// The key is "Toast.DeepLinkValidationFailedMessage". It is separate from the
            /// DeepLinkParser error keys.
            /// </summary>
            public const string DeepLinkValidationFailedMessage = nameof(Toast) + "." + nameof(DeepLinkValidationFailedMessage);
            public const string DeepLinkValidationFailedGroupingMessage = nameof(Toast) + "." + nameof(DeepLinkValidationFailedGroupingMessage);
            public const string DeepLinkTargetNotFoundMessage = nameof(Toast) + "." + nameof(DeepLinkTargetNotFoundMessage);
            public const string DeepLinkTargetNotFoundGroupingMessage = nameof(Toast) + "." + nameof(DeepLinkTargetNotFoundGroupingMessage);
            /// <summary>
            /// The key is "Toast.DeepLinkCannotBeProcessedMessage". It is separate from the more
            /// specific sync-in-progress key above.
            /// </summary>
            public const string DeepLinkCannotBeProcessedMessage = nameof(Toast) + "." + nameof(DeepLinkCannotBeProcessedMessage);
            public const string DeepLinkCannotBeProcessedGroupingMessage = nameof(Toast) + "." + nameof(DeepLinkCannotBeProcessedGroupingMessage);

            /// <summary>
            /// The key is "Toast.InternetConnectionNotAvailable". It is separate from the top-level
            /// "InternetConnectionLostErrorMessage".
            /// </summary>
            public const string InternetConnectionNotAvailable = nameof(Toast) + "." + nameof(InternetConnectionNotAvailable);
            public const string ActionNotAvailableOnline = nameof(Toast) + "." + nameof(ActionNotAvailableOnline);
            /// <summary>
            /// The key is "Toast.DashboardDownloadComplete".
            /// </summary>
            public const string DashboardDownloadComplete = nameof(Toast) + "." + nameof(DashboardDownloadComplete);

            // Message that is shown when download dashboard operation is failed
            public const string DashboardDownloadFailed = nameof(Toast) + "." + nameof(DashboardDownloadFailed);

            /// <summary>
            /// The key is "Toast.DownloadAllFilesCompleted".
            /// </summary>
            public const string DownloadAllFilesCompleted = nameof(Toast) + "." + nameof(DownloadAllFilesCompleted);
            /// <summary>
            /// The key is "Toast.AttachmentNotDownloaded". It is separate from the top-level
            /// "AttachmentDownloadFailedErrorMessage".
            /// </summary>
            public const string AttachmentNotDownloaded = nameof(Toast) + "." + nameof(AttachmentNotDownloaded);
            /// <summary>
            /// The key is "Toast.ReauthorizationRequired".
            /// </summary>
            public const string ReauthorizationRequired = nameof(Toast) + "." + nameof(ReauthorizationRequired);

            /// <summary>
            /// The PDF export outcomes are "Toast.ExportToPdfSuccessfully", "...Failed" and
            /// "...Cancelled", with no grouping variants.
            /// </summary>
            public const string ExportToPdfSuccessfully = nameof(Toast) + "." + nameof(ExportToPdfSuccessfully);
            public const string ExportToPdfFailed = nameof(Toast) + "." + nameof(ExportToPdfFailed);
            public const string ExportToPdfCancelled = nameof(Toast) + "." + nameof(ExportToPdfCancelled);
            /// <summary>
            /// The key is "Toast.OpenExportedPdf".
            /// </summary>
            public const string OpenExportedPdf = nameof(Toast) + "." + nameof(OpenExportedPdf);

            /// <summary>
            /// The key is "Toast.BulkTasksActionInProgress".
            /// </summary>
            public const string BulkTasksActionInProgress = nameof(Toast) + "." + nameof(BulkTasksActionInProgress);
            /// <summary>
            /// The key is "Toast.BulkTasksActionCancellation".
            /// </summary>
            public const string BulkTasksActionCancellation = nameof(Toast) + "." + nameof(BulkTasksActionCancellation);

            /// <summary>
            /// The key is "Toast.BulkTasksActionAssignee", and the next line gives
            /// "Toast.BulkTasksActionPinState".
            /// </summary>
            public const string BulkTasksActionAssignee = nameof(Toast) + "." + nameof(BulkTasksActionAssignee);
            public const string BulkTasksActionPinState = nameof(Toast) + "." + nameof(BulkTasksActionPinState);

            /// <summary>
            /// Each bulk action kind has its own key, from "Toast.BulkTasksActionAssignToMe"
            /// through "Toast.BulkTasksActionUpload".
            /// </summary>
            public const string BulkTasksActionAssignToMe = nameof(Toast) + "." + nameof(BulkTasksActionAssignToMe);
            public const string BulkTasksActionChangeDueDate = nameof(Toast) + "." + nameof(BulkTasksActionChangeDueDate);
            public const string BulkTasksActionChangeStatus = nameof(Toast) + "." + nameof(BulkTasksActionChangeStatus);
            public const string BulkTasksActionPin = nameof(Toast) + "." + nameof(BulkTasksActionPin);
            /// <summary>
            /// nameof keeps the capital P, so the key is "Toast.BulkTasksActionUnPin".
            /// </summary>
            public const string BulkTasksActionUnPin = nameof(Toast) + "." + nameof(BulkTasksActionUnPin);
            public const string BulkTasksActionReassign = nameof(Toast) + "." + nameof(BulkTasksActionReassign);
            public const string BulkTasksActionUnassign = nameof(Toast) + "." + nameof(BulkTasksActionUnassign);
            public const string BulkTasksActionUpload = nameof(Toast) + "." + nameof(BulkTasksActionUpload);

            /// <summary>
            /// The key is "Toast.ProgressMessageTemplate".
            /// </summary>
            public const string ProgressMessageTemplate = nameof(Toast) + "." + nameof(ProgressMessageTemplate);

            /// <summary>
            /// Bulk reassign outcomes are three keys: success, failure and cancel, for example
            /// "Toast.BulkActionReassignSuccessMessage".
            /// </summary>
            public const string BulkActionReassignSuccessMessage = nameof(Toast) + "." + nameof(BulkActionReassignSuccessMessage);
            public const string BulkActionReassignFailureMessage = nameof(Toast) + "." + nameof(BulkActionReassignFailureMessage);
            public const string BulkActionReassignCancelMessage = nameof(Toast) + "." + nameof(BulkActionReassignCancelMessage);

            /// <summary>
            /// Bulk due-date outcomes follow the same three-key layout:
            /// "Toast.BulkActionChangeDueDateSuccessMessage" and so on.
            /// </summary>
            public const string BulkActionChangeDueDateSuccessMessage = nameof(Toast) + "." + nameof(BulkActionChangeDueDateSuccessMessage);
            public const string BulkActionChangeDueDateFailureMessage = nameof(Toast) + "." + nameof(BulkActionChangeDueDateFailureMessage);
            public const string BulkActionChangeDueDateCancelMessage = nameof(Toast) + "." + nameof(BulkActionChangeDueDateCancelMessage);

            /// <summary>
            /// The bulk status success and failure keys are here. Their cancel key is declared
            /// further down, and declaration order has no effect on const values.
            /// </summary>
            public const string BulkActionChangeStatusSuccessMessage = nameof(Toast) + "." + nameof(BulkActionChangeStatusSuccessMessage);
            public const string BulkActionChangeStatusFailureMessage = nameof(Toast) + "." + nameof(BulkActionChangeStatusFailureMessage);

            /// <summary>
            /// The bulk upload keys put cancel first. The key is
            /// "Toast.BulkActionUploadCancelMessage".
            /// </summary>
            public const string BulkActionUploadCancelMessage = nameof(Toast) + "." + nameof(BulkActionUploadCancelMessage);
            public const string BulkActionUploadSuccessMessage = nameof(Toast) + "." + nameof(BulkActionUploadSuccessMessage);
            public const string BulkActionUploadFailureMessage = nameof(Toast) + "." + nameof(BulkActionUploadFailureMessage);

            /// <summary>
            /// The key is "Toast.BulkActionChangeStatusCancelMessage".
            /// </summary>
            public const string BulkActionChangeStatusCancelMessage = nameof(Toast) + "." + nameof(BulkActionChangeStatusCancelMessage);

            /// <summary>
            /// The key is "Toast.BulkActionRetryButtonLabel".
            /// </summary>
            public const string BulkActionRetryButtonLabel = nameof(Toast) + "." + nameof(BulkActionRetryButtonLabel);
        }

        /// <summary>
        /// Class contains keys related to toolbar.
        /// </summary>
        public static class ToolBar
        {
            /// <summary>
            /// The keys here use the literal "TopToolBar." prefix, not nameof(ToolBar). This gives
            /// "TopToolBar.UploadAllButtonLabel", while Tasks uses nameof(ToolBar) to build its own
            /// "Tasks.ToolBar." keys.
            /// </summary>
            public const string UploadAllButtonLabel = "TopToolBar.UploadAllButtonLabel";
            public const string SyncButtonLabel = "TopToolBar.SyncButtonLabel";
            /// <summary>
            /// The key is "TopToolBar.SearchLabel", and the next line gives
            /// "TopToolBar.SearchInLabel".
            /// </summary>
            public const string SearchLabel = "TopToolBar.SearchLabel";
            public const string SearchInLabel = "TopToolBar.SearchInLabel";
        }

        /// <summary>
        /// Class contains keys related to tool tips.
        /// </summary>
        public static class ToolTip
        {
            /// <summary>
            /// The key is "ToolTip.ExportToPdfButtonWhenDownloading". It is the only constant in
            /// this class.
            /// </summary>
            public const string ExportToPdfButtonWhenDownloading = nameof(ToolTip) + "." + nameof(ExportToPdfButtonWhenDownloading);
        }

        /// <summary>
        /// Class contains keys related to Unassign dialog.
        /// </summary>
        public static class UnassignDialog
        {
            /// <summary>
            /// The key is "UnassignDialog.Title".
            /// </summary>
            public const string Title = nameof(UnassignDialog) + "." + nameof(Title);
            /// <summary>
            /// The confirmation is split into "UnassignDialog.ConfirmMessagePart1" and "...Part2".
            /// These are separate from the ReassignTaskDialog parts.
            /// </summary>
            public const string ConfirmMessagePart1 = nameof(UnassignDialog) + "." + nameof(ConfirmMessagePart1);
            public const string ConfirmMessagePart2 = nameof(UnassignDialog) + "." + nameof(ConfirmMessagePart2);
            /// <summary>
            /// The key is "UnassignDialog.UnassignButtonLabel".
            /// </summary>
            public const string UnassignButtonLabel = nameof(UnassignDialog) + "." + nameof(UnassignButtonLabel);
            public const string CancelButtonLabel = nameof(UnassignDialog) + "." + nameof(CancelButtonLabel);
        }

        /// <summary>
        /// Class contains keys related to Upload functionality.
        /// </summary>
        public static class Upload
        {
            /// <summary>
            /// The key is "Upload.StopUploadButtonLabel". It is separate from
            /// "Forms.StopUploadButtonLabel".
            /// </summary>
            public const string StopUploadButtonLabel = nameof(Upload) + "." + nameof(StopUploadButtonLabel);
            /// <summary>
            /// A literal dialog level sits between the two nameof parts, giving
            /// "Upload.StopUploadOrSyncDialog.StopButtonLabel".
            /// </summary>
            public const string StopButtonLabel = nameof(Upload) + ".StopUploadOrSyncDialog." + nameof(StopButtonLabel);
            /// <summary>
            /// Upload-all outcomes are three keys: "Upload.UploadAllSuccessMessage",
            /// "...FailMessage" and "...CancelMessage".
            /// </summary>
            public const string UploadAllSuccessMessage = nameof(Upload) + "." + nameof(UploadAllSuccessMessage);
            public const string UploadAllFailMessage = nameof(Upload) + "." + nameof(UploadAllFailMessage);
            public const string UploadAllCancelMessage = nameof(Upload) + "." + nameof(UploadAllCancelMessage);
            /// <summary>
            /// The key is "Upload.StopUploadAllDialogTitle", paired with the message key on the
            /// next line.
            /// </summary>
            public const string StopUploadAllDialogTitle = nameof(Upload) + "." + nameof(StopUploadAllDialogTitle);
            public const string StopUploadAllDialogMessage = nameof(Upload) + "." + nameof(StopUploadAllDialogMessage);
            /// <summary>
            /// This expression also uses nameof(StopButtonLabel), not its own name. It therefore
            /// has the same value as StopButtonLabel above, and both fields name one entry until
            /// one of the expressions is changed.
            /// </summary>
            public const string StopUploadOrSyncDialogStopButtonLabel = nameof(Upload) + ".StopUploadOrSyncDialog." + nameof(StopButtonLabel);
            /// <summary>
            /// The stage keys are "Upload.UploadingResponsesStage" and
            /// "Upload.UploadingTasksStage".
            /// </summary>
            public const string UploadingResponsesStage = nameof(Upload) + "." + nameof(UploadingResponsesStage);
            public const string UploadingTasksStage = nameof(Upload) + "." + nameof(UploadingTasksStage);
        }

        /// <summary>
        /// Class contains keys related to Voting page and related files.
        /// </summary>
        public static class Voting
        {
            /// <summary>
            /// The key is "Voting.VotingGoBackDialogMessage".
            /// </summary>
            public const string VotingGoBackDialogMessage = nameof(Voting) + "." + nameof(VotingGoBackDialogMessage);
            public const string AttachmentDeletionQuestion = nameof(Voting) + "." + nameof(AttachmentDeletionQuestion);
            /// <summary>
            /// The size-limit messages are separate keys for documents and other files:
            /// "Voting.DocumentSizeLimitExceededMessage" and
            /// "Voting.OtherFileSizeLimitExceededMessage".
            /// </summary>
            public const string DocumentSizeLimitExceededMessage = nameof(Voting) + "." + nameof(DocumentSizeLimitExceededMessage);
            public const string OtherFileSizeLimitExceededMessage = nameof(Voting) + "." + nameof(OtherFileSizeLimitExceededMessage);
            public const string ImageIsTooBigErrorMessage = nameof(Voting) + "." + nameof(ImageIsTooBigErrorMessage);
            /// <summary>
            /// The key is "Voting.FileLockedErrorMessage".
            /// </summary>
            public const string FileLockedErrorMessage = nameof(Voting) + "." + nameof(FileLockedErrorMessage);
            /// <summary>
            /// The key is "Voting.IllegalAttachmentFileExtensionMessage".
            /// </summary>
            public const string IllegalAttachmentFileExtensionMessage = nameof(Voting) + "." + nameof(IllegalAttachmentFileExtensionMessage);
            /// <summary>
            /// The key is "Voting.MaxPathReachedErrorMessage".
            /// </summary>
            public const string MaxPathReachedErrorMessage = nameof(Voting) + "." + nameof(MaxPathReachedErrorMessage);
            public const string DeleteFileDialogTitle = nameof(Voting) + "." + nameof(DeleteFileDialogTitle);
            /// <summary>
            /// The key is "Voting.CameraNotFoundDialogTitle", paired with the message key on the
            /// next line.
            /// </summary>
            public const string CameraNotFoundDialogTitle = nameof(Voting) + "." + nameof(CameraNotFoundDialogTitle);
            public const string CameraNotFoundDialogMessage = nameof(Voting) + "." + nameof(CameraNotFoundDialogMessage);
            /// <summary>
            /// The key is "Voting.FileOpenDialogOtherFile".
            /// </summary>
            public const string FileOpenDialogOtherFile = nameof(Voting) + "." + nameof(FileOpenDialogOtherFile);
        }

        /// <summary>
        /// Class contains keys related to Voting page and its controls.
        /// </summary>
        public static class VotingPage
        {
            /// <summary>
            /// VotingPage keys use their own prefix and do not overlap with Voting. The key here is
            /// "VotingPage.DownloadingFiles".
            /// </summary>
            public const string DownloadingFiles = nameof(VotingPage) + "." + nameof(DownloadingFiles);
            public const string EditButtonLabel = nameof(VotingPage) + "." + nameof(EditButtonLabel);
            /// <summary>
            /// The key is "VotingPage.DownloadAllButtonLabel". It is separate from
            /// "Toast.DownloadAllFilesCompleted".
            /// </summary>
            public const string DownloadAllButtonLabel = nameof(VotingPage) + "." + nameof(DownloadAllButtonLabel);
            /// <summary>
            /// The key is "VotingPage.CancelButtonLabel". Its class prefix keeps it apart from
            /// every other group's cancel label.
            /// </summary>
            public const string CancelButtonLabel = nameof(VotingPage) + "." + nameof(CancelButtonLabel);
        }
    }
}
