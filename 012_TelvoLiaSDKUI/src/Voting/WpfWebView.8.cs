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
using TelvoLia.SDK.DTO.Attributes;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using System.Threading;
using TelvoLia.SDK.DTO.Voting;
using TelvoLia.SDK.Extensions;
using Microsoft.Win32;

using MDParagraph = TelvoLia.SDK.DTO.Markdown.Paragraph;
using TelvoLia.SDK.DTO.Markdown;
using NetSparkleUpdater.Enums;
using System.Collections.Concurrent;
using WebApi = TelvoLia.SDK.DTO.Webservices.Service;
using System.Windows.Controls;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interface;
using TelvoLia.SDK.Controls.WebEngines;

using WebEngineCoreView = System.Windows.Controls.Control;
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
                .GetResponseByOfflineId(offlineId);

            return await GetResponseInfo(response);
        }

        public async Task<ExtendedResponseInfo> GetResponseInfo(FormResponse response) {
            // When no stored answers exist, the result is an empty array rather than null.
            var rawResults = (await _answersService.GetResponseAnswers(response.OfflineId)).Match(
                rawResults => JsonConvert.DeserializeObject<ResultDTO[]>(rawResults),
                () => []
            );

            // A missing trace string is read as an empty array, so the page always receives a
            // list.
            var rawTraces = JsonConvert.DeserializeObject<ResponseTraceDTO[]>(response.Traces ?? "[]");
            var attachments = (await _responsesService.GetAttachments(response)).Map(
                a => new AttachmentData(
                    a.QuestionId,
                    a.AnswerId,
                    a.FileName,
                    null,
                    null
                )
            ).ToArray();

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

        private async Task QueryChanged(
            string query,
            bool resetPageIndex = false,
            Option<Action> onWebViewInitialized = default
        ) {
            // Before the web view is ready, no script runs. The callback is queued so it can fire
            // once the core view exists. Without a callback, the call is simply dropped.
            if (!IsWebViewReady) {
                if (onWebViewInitialized.IsSome) {
                    _waitQueue.Enqueue(newCoreWebView => {
                        onWebViewInitialized.IfSome(callback => callback());
                        return Task.CompletedTask;
                    });
                }
                return;
            }

            await UIInvokeAsync(() =>
                _webEngine.ExecuteScriptAsync($"waSurvey.qrAnswerScanned()")
            );
            // A query that does not parse as a boolean counts as false, so it opens the response
            // view instead of going back.
            bool.TryParse(query, out var isBack);
            if (isBack) {
                await UIInvokeAsync(
                    () => _webEngine
                          .EvaluateScriptAsync("javascript:waSurvey.notifyBackButtonPressed();")
                );
            } else {
                OpenResponseView();
            }
        }

        private async void OnDownloadButtonClicked(FormAttachment attachment) {
            DownloadAllButtonEnabled = true;
            InvalidateAll();
            attachment.State = AttachmentState.Downloading;
            await UIInvokeAsync(
                async () => await NotifyJsAttachmentChanged(attachment, 100)
            );
        }

        private async Task OpenAttachment(FormAttachment attachment) {
            // An attachment that is still downloading cannot be saved or opened yet, so the user
            // is told instead.
            if (attachment.State == AttachmentState.Downloading) {
                NegativeNotification(NotificationTypes.AttachmentStateNotDownloaded);
                return;
            }

            await SaveAttachment(attachment, attachment.Name);
            OpenFileInExplorer(attachment.Name);
        }

        private async void DownloadAllFiles() {
            DownloadAllButtonEnabled = false;
            _downloadAllStarted = true;

            await StartDownloadAllFiles();
        }

        private async void ExportToPdf() {

            // Any earlier export still running is cancelled before the new one starts.
            _exportToPdfCancellationToken?.Cancel();

            await UIInvokeAsync(() => {
                ExportToPdfAsync();
            });
        }

        private async void ExportToPdfWithAttachments() {
            await ExportToPdf(true);
        }

        private async void GoBack() {
            try {
                var isBackFromThanksPage = await _webEngine
                                            .EvaluateScriptAsync("javascript:waSurvey._requestScriptReady()");
                // Some means the page script answered, so the page handles the back action itself.
                // None falls back to the native back command.
                await isBackFromThanksPage.Match(
                async result => {
                    await UIInvokeAsync(
                        () => _webEngine
                              .EvaluateScriptAsync("javascript:waSurvey.notifyBackButtonPressed();")
                    );

                    // This loop always waits the full 30 seconds, polling every 250 ms, while the
                    // page handles the back event.
                    var now = DateTime.Now;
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

        private async Task ProcessOpenAttachRequested(VotingOpenAttachRequested @event, WebMessageReceivedEventArgs args) {
            @event.Logger.Verbose(
                $"Voting form attachment requested to be shown. VotingFormGuid={@event.VotingFormGuid}, IsPreview={@event.IsPreview}, Thumbnail={@event.ThumbnailUrl}, ResponseGuid={@event.ResponseGuid}"
            );

            var attachments = (await _responsesService.GetAttachmentsFromMasterResponse(@event.ResponseGuid))
               .ToArray();

            if (attachments.Length == 0) {
                return;
            }

            // In preview mode, the attachment whose local file name appears in the thumbnail URL
            // is chosen. Otherwise the first one is used.
            var attachment = @event.IsPreview
                ? attachments.FirstOrDefault(_ => @event.ThumbnailUrl.Contains(_.LocalFileName))
                : attachments.FirstOrDefault();

            if (attachment is null) {
                return;
            }


            // This waits up to 5 seconds, checking every 250 ms, for the local file to have a path
            // and exist on disk.
            Watch.Set("Voting form attachment");
            while (
                Watch.GetElapsedMilliseconds() < TimeSpan.FromSeconds(5).TotalMilliseconds &&
                (
                    attachment.LocalPath is not { Length: > 0 } ||
                    !File.Exists(attachment.LocalPath)
                )
            ) {
                await Task.Run(() => Thread.Sleep(TimeSpan.FromMilliseconds(250)));
            }
            Watch.Log();

            // The event is published only when the file is actually present. After a timeout, the
            // request ends with no message sent.
            if (!File.Exists(attachment.LocalPath)) {
                return;
            }

            @event.Payload = attachment;
            await _eventSequencer.Publish(@event);
        }

    }
}
