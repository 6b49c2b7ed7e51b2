using System.Linq;
using System.Threading.Tasks;
using ImageMagick;
using LanguageExt;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Voting
{
    /// <summary>
    /// Members the other pieces call and none of them declares.
    /// </summary>
    public partial class WpfWebView : WebEngineBase, IVotingManager
    {
        private const string BackendJsVariable = "waSurvey";
        private const string NOTIFY_SUCCESS = "_notifySuccess";
        private const string NOTIFY_FAILURE = "_notifyFailure";

        /// <summary>
        /// Answers the page through a single callback id.
        /// </summary>
        private void NotifyDataModel(string methodName, string json, int callbackId)
        {
            Logger.Log("Voting", json);

            _webEngine.ExecuteScriptAsync($"waSurvey.{methodName}({json}, {callbackId});");
        }

        private Unit ExecuteNotifyFailureUnit(string response, int successCallbackId, int failureCallbackId)
        {
            ExecuteNotifyFailure(response, successCallbackId, failureCallbackId);
            return Unit.Default;
        }

        /// <summary>
        /// The image as the gallery shows it: the attachment's markup, when it has one, is drawn over
        /// it and the result is a PNG. Data of an attachment without markup comes back unchanged.
        /// </summary>
        private async Task<Option<byte[]>> GetGalleryImageAsByteArray(long questionId, long answerId, byte[] data)
        {
            var attachment = AddedAttachments.Append(ResponseModel.Attachments).Find(a => a.QuestionId == questionId && a.AnswerId == answerId);
            if (attachment.IsNone)
            {
                return Some(data);
            }

            var localFileName = attachment.Map(a => a.LocalFileName).IfNone(string.Empty);
            var markupFilename = GetMarkupFilename(localFileName);
            var markup = await _temporaryFileManager.GetFileAsByteArray(markupFilename);
            if (markup.IsNone)
            {
                markup = await _fileManager.GetFileAsByteArray(attachment.Map(a => a.ResponseOfflineId).IfNone(string.Empty), markupFilename, CancellationToken);
            }

            return markup.Match(markupData =>
            {
                using var image = new MagickImage(data);
                using var overlay = new MagickImage(markupData);
                image.Composite(overlay, CompositeOperator.Over);
                image.Format = MagickFormat.Png;
                return Some(image.ToByteArray());
            }, () => Some(data));
        }

        /// <summary>
        /// An attachment of another form's response is returned as it was downloaded.
        /// </summary>
        private Task<Option<byte[]>> GetGalleryImageAsByteArray(Form form, long questionId, long answerId, byte[] data) =>
            Task.FromResult(Some(data));

        private async Task<Option<byte[]>> DownloadExternalAttachment(FormResponse response, long questionId, long answerId) =>
            await (await _responsesService.GetAttachments(response, CancellationToken))
                .Find(a => a.QuestionId == questionId && a.AnswerId == answerId)
                .MatchAsync(attachment => DownloadExternalAttachment(response, attachment), () => Option<byte[]>.None);

        private async Task<Option<byte[]>> DownloadExternalAttachment(Form form, string responseOfflineId, long questionId, long answerId) =>
            await (await _responsesService.GetResponseWithAllMetadata(form.FormId, responseOfflineId, CancellationToken))
                .MatchAsync(response => DownloadExternalAttachment(response, questionId, answerId), () => Option<byte[]>.None);

        /// <summary>
        /// A thumbnail link opened from the page opens its attachment.
        /// </summary>
        private async Task OnRequestDownloadAttach(VotingOpenAttachRequested @event) =>
            await AddedAttachments.Append(ResponseModel.Attachments)
                .Find(a => !string.IsNullOrEmpty(a.LocalFileName) && (@event.ThumbnailUrl?.Contains(a.LocalFileName) ?? false))
                .IfSomeAsync(OpenAttachment);

        /// <summary>
        /// Clears every task filter, the open-tasks one included, so a hidden task shows again.
        /// </summary>
        private void ClearTaskFilter() => ResponseModel.TaskViewModel?.TasksViewModel.ResetTasksFilters(false);

        /// <summary>
        /// Stops every download of this response and hides the progress.
        /// </summary>
        private void CancelAllDownloads()
        {
            DownloadProgressVisible = false;
            _downloadAllStarted = false;
            _attachmentDownloader.CancelAllForResponse(ResponseModel.Model.OfflineId).ToArray();
            DownloadAllButtonEnabled = true;
        }

        /// <summary>
        /// A rejected token stops the downloads; the user is told to sign in again.
        /// </summary>
        private void OnLogoutByUnauthorized(LogoutByUnauthorizedRequested @event)
        {
            _attachmentDownloader.CancelAll();
            NegativeNotification(NotificationTypes.ReauthorizationRequired);
        }
    }
}
