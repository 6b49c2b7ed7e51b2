/*
 * Builds response details for the web voting view and handles its attachment, PDF export,
 * download-all and back-button actions. GetResponseInfoByOfflineId loads a stored response and
 * hands it to GetResponseInfo, which joins its answers, traces and attachments into one
 * ExtendedResponseInfo. The other methods are mostly async void handlers that switch UI state,
 * defer work to the UI thread or call page scripts on the web engine.
 */
using LanguageExt;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Linq;
using System.Threading.Tasks;

using TelvoLia.SDK.Interfaces.UI;
using Newtonsoft.Json;
using ZXing;
using System.IO;
using System.Windows;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using System.Threading;
using TelvoLia.SDK.DTO.Voting;
using Microsoft.Win32;

using NetSparkleUpdater.Enums;
using System.Collections.Concurrent;
using System.Windows.Controls;
using TelvoLia.SDK.DTO;

using ZXing.Windows.Compatibility;
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Events;

namespace TelvoLia.SDK.UI.Voting {
    public partial class WpfWebView :
        WebEngineBase,
        IVotingManager
    {

        public async Task<ExtendedResponseInfo> GetResponseInfoByOfflineId(string offlineId) {
            var response = await _responsesService
                .GetResponse(offlineId, CancellationToken);

            // The optional response is unwrapped and passed on as null when the lookup finds
            // nothing.
            return await GetResponseInfo(response.IfNoneUnsafe((FormResponse)null));
        }

        public async Task<ExtendedResponseInfo> GetResponseInfo(FormResponse response) {
            // Answers come back as one raw JSON string, and a missing value becomes an empty
            // array.
            var rawResults = (await _answersService.GetResponseAnswers(response.OfflineId)).Match(
                rawResults => JsonConvert.DeserializeObject<ResultDTO[]>(rawResults),
                () => []
            );

            // Null traces are read as the JSON text "[]", giving an empty array.
            var rawTraces = JsonConvert.DeserializeObject<ResponseTraceDTO[]>(response.Traces ?? "[]");
            // Only the question id, answer id and file name are kept for each attachment; the last
            // two fields are left null.
            var attachments = (await _responsesService.GetAttachments(response, CancellationToken)).Map(
                a => new AttachmentData(
                    a.QuestionId,
                    a.AnswerId,
                    a.FileName,
                    null,
                    null
                )
            ).ToArray();

            // The stored date ticks are shifted by the local offset and tagged with it, then
            // written in round-trip "o" format. With a +02:00 offset, ticks for 10:00 become
            // 12:00+02:00, which is the same instant if the ticks hold UTC.
            return new ExtendedResponseInfo(
                response.FormId,
                response.OnlineId,
                response.OfflineId,
                (int)response.RawStatus,
                response.Label,
                new DateTimeOffset(response.CreateDate + DateTimeOffset.Now.Offset.Ticks, DateTimeOffset.Now.Offset).ToString("o"),
                new DateTimeOffset(response.UpdateDate + DateTimeOffset.Now.Offset.Ticks, DateTimeOffset.Now.Offset).ToString("o"),
                rawTraces,
                response.PageIndex,
                GetResponseApiPath(response.AttachmentsUrl, response.OnlineId, "files"),
                GetResponseApiPath(response.Url, response.OnlineId, "results"),
                rawResults,
                attachments,
                response.MasterOfflineId
            );
        }

        private async Task OpenAttachment(FormAttachment attachment) {
            // An attachment not yet downloaded cannot be saved or opened, so the user is told
            // instead.
            if (attachment.State == AttachmentState.OnlyServer) {
                NegativeNotification(NotificationTypes.AttachmentNotDownloaded);
                return;
            }

            // Saving comes first so the file exists under its name before it is opened.
            await SaveAttachment(attachment, attachment.Name);
            OpenFileInExplorer(attachment.Name);
        }

        public async void DownloadAllFiles() {
            // The button is disabled and the flag set before the download begins.
            DownloadAllButtonEnabled = false;
            _downloadAllStarted = true;

            await StartDownloadAllFiles();
        }

        private async void ExportToPdf() {

            // Any export still running is cancelled before the new one is queued on the UI thread;
            // the queued task is not awaited.
            _exportToPdfCancellationToken?.Cancel();

            await UIInvokeAsync(() => {
                _ = ExportToPdf(true);
            });
        }

        private async void ExportToPdfWithAttachments() {
            await ExportToPdf(true);
        }

        private async void GoBack() {
            try {
                var isBackFromThanksPage = await _webEngine
                                            .EvaluateScriptAsync("javascript:waSurvey._requestScriptReady()");
                // If the page script returns a value, the page is told the back button was pressed
                // and handles the navigation itself.
                await isBackFromThanksPage.Match(
                async result => {
                    await UIInvokeAsync(
                        () => _webEngine
                              .EvaluateScriptAsync("javascript:waSurvey.notifyBackButtonPressed();")
                    );

                    var now = DateTime.Now;
                    // This loop runs for the whole 30 seconds, waking every 250 ms to log, which
                    // is about 120 passes.
                    while (DateTime.Now - now < TimeSpan.FromSeconds(30)) {
                        await Task.Delay((int)TimeSpan.FromSeconds(0.25).TotalMilliseconds);
                        Logger.Debug("Waiting for isBack custom event to be handled (back to pending form list)");
                    }
                },
                async () => {
                    Logger.Verbose("Trying to go back but isBackFromThanksPage returned None");
                    VotingGoBackCommand.Execute(this);
                });
            } catch(ObjectDisposedException ex) {
                Logger.Verbose("An exception occured during processing back button logic: "+ex.Message);
                VotingGoBackCommand.Execute(this);
            }
        }

    }
}
