/*
 * Runs one synchronization at a time. A single-slot semaphore guards Run, which publishes state
 * events on the context's event bus, stamps the last-download time in settings, posts the context
 * into a dataflow block chosen by sync type, and then waits for that block and for queued
 * attachment downloads. After the run it logs a result line and removes incomplete forms unless
 * the sync succeeded. On success it reports sync info to the server, and unless the sync was
 * canceled it zips log files and enqueues them for upload. The Context property holds the context
 * last passed to Run, and the cleanup and log-upload helpers read it, so they need Run to have set
 * it first.
 */
using ImageMagick;
using LanguageExt;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using static LanguageExt.Prelude;
using TelvoLia.Common;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Settings;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Analytics;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Synchronization.DataFlow;

namespace TelvoLia.SDK.Synchronization
{
    public class SyncService : ISyncService
    {
        private IAnalyticsService _analyticsService;

        private IUserService _userService;

        /// <summary>
        /// This gate has a single slot, and IsSyncInProgress reports a running sync whenever its
        /// CurrentCount is zero.
        /// </summary>
        private SemaphoreSlim _syncSemaphore;

        public SyncService(IAnalyticsService analyticsService, IUserService userService)
        {
            _analyticsService = analyticsService;
            _userService = userService;
            _syncSemaphore = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Run sets this after acquiring the semaphore and never clears it; PerformFormsCleanup and
        /// StartLogsUpload read it, so they need an earlier Run.
        /// </summary>
        public ISyncContext Context { get; private set; }

        public bool IsSyncInProgress => _syncSemaphore.CurrentCount == 0;

        public async Task<SyncInfo> Run(ISyncContext context, Option<SyncSubType> syncSubType, Func<Task> onBeforeLogUploadStarting, Func<Task>? onSyncFinished)
        {
            var syncStartTime = DateTime.Now;

            // A caller arriving during a running sync gets the context's current state and a
            // near-zero duration straight away instead of waiting. The check and WaitAsync are
            // separate steps, so two callers arriving together can both pass it, and the later one
            // then waits at WaitAsync.
            if (IsSyncInProgress)
            {
                return new SyncInfo(context.SyncType, syncSubType, context.SyncState, DateTime.Now - syncStartTime);
            }

            try
            {
                await _syncSemaphore.WaitAsync();

                context.EventBus.BeginLifetimeScope(context);
                // A cancellation event on the bus cancels the context's token source, and the
                // attachment wait below observes that token.
                context.EventBus.Subscribe<SyncCancellationRequested>(x => { context.CancellationTokenSource?.Cancel(); }, SubscriptionLifetime.Permanent, null);
                context.EventBus.Publish(new SyncStateChanged(SyncState.Started));

                this.Context = context;
                this.Context.DAL.ClearRepositoryCache();

                // UTC ticks of the start are saved as LastDownload before any stage runs.
                var syncTime = DateTimeOffset.UtcNow.Ticks;
                var settings = await this.Context.SettingsService.GetSettingsAsync() with { LastDownload = syncTime };
                await this.Context.SettingsService.UpdateSettings(settings);

                var syncStagesSequenceBlock = this.GenerateSyncSequenceBlock(this.Context.SyncType);

                // Posting the one context and then completing the block lets Completion finish
                // after that item; without Complete the await below would never return.
                syncStagesSequenceBlock.Post(this.Context);
                syncStagesSequenceBlock.Complete();
                await syncStagesSequenceBlock.Completion;

                //Wait for attachments
                await Context.AttachmentDownloader.GetAllRunningAndQueuedTasks().WhenAll(Context.CancellationTokenSource.Token);
                // Loaded models are cleared only when the pipeline and the attachment wait
                // finished without throwing.
                Context.LoadedDataModels.Clear();
            }
            catch (Exception ex)
            {
                // Exceptions from any stage, from the attachment wait, or from an unsupported sync
                // type all arrive here and are logged as fatal.
                context.Logger.Fatal("An exception occured when trying to synchronize with server: " + ex.Message + " - " + ex.StackTrace);
                // A stage that failed or was cancelled has already ended the run with its own stage.
                if (!context.SyncState.In(SyncState.Failed, SyncState.Canceled))
                    context.FailSync(SyncStagesInternal.MainSequence, ex);
            }
            finally
            {
                // Releasing in finally keeps a failed run from leaving IsSyncInProgress true for
                // later calls.
                _syncSemaphore.Release();
            }

            // The final state is published after the semaphore is released, so a listener may
            // already see IsSyncInProgress as false.
            context.EventBus.Publish(new SyncStateChanged(context.SyncState));
            // Uses the entry assembly's four-part version, and uses contact id 0 when SyncSettings
            // is null.
            context.Logger.Information(GetSyncFinishLog(Assembly.GetEntryAssembly().GetName().Version.ToString(4), context.SyncType, context.SyncState, DateTime.Now, context.SyncSettings?.ContactId ?? 0, context.Stage, Optional(context.Exception)));

            if (context.SyncState != SyncState.Succeeded)
            {
                // Any state other than Succeeded, including Canceled, removes incomplete forms.
                await PerformFormsCleanup();
            }

            if (context.SyncState == SyncState.Succeeded)
            {
                try
                {
                    // An upload failure is only logged and does not change the state that is
                    // returned; the token comes from a fresh source that nothing cancels.
                    await context.ApiGW.UploadSyncInfo(
                    context.Logger, new SyncCreateDTO(Assembly.GetEntryAssembly().GetName().Version.ToString(3), new SyncDeviceInfoDTO(WinApiImports.DeviceId, WinApiImports.GetDeviceModel(), Platform.WINDOWS, Environment.OSVersion.ToString()), MapToSyncInfoType(context.SyncType)), new CancellationTokenSource().Token);
                }
                catch (Exception ex)
                {
                    context.Logger.Error("SYNC_INFO: An error occured during sending sync info to server: " + ex.Message);
                }
            }

            // Log upload is skipped only for a canceled sync; failed and successful runs both
            // upload logs.
            if (context.SyncState != SyncState.Canceled)
            {
                // The callback is awaited before the log files are gathered.
                await onBeforeLogUploadStarting();
                StartLogsUpload(this.Context.UserLogsDirectory);
            }

            // Ending the event-bus scope waits five seconds on a task that is not awaited, so the
            // scope and its cancellation subscription outlive the return of Run.
            _ = Task.Run(async () =>
            {
                await Task.Delay(5000);
                context.EventBus.EndLifetimeScope(context);
                GC.Collect();
            });
            
            // The task returned by the callback is not awaited.
            onSyncFinished?.Invoke();
            
            // The duration covers the whole call, including cleanup and uploads, not only the
            // pipeline.
            var syncDuration = DateTime.Now - syncStartTime;
            context.Logger.Information($"[SYNC DURATION] | user id {Context.SyncSettings?.ContactId} portal id {_userService.Account.PortalId} | sync duration {(int)syncDuration.TotalSeconds}");
            var syncInfo = new SyncInfo(context.SyncType, syncSubType, context.SyncState, syncDuration);
            _analyticsService.TrackSyncEvent(syncInfo);
            return syncInfo;
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        public Task PerformFormsCleanup() => DataFlow.Forms.RemoveIncompleteForms(Context.Logger, Context);

        /// <summary>
        /// Full and Incremental get the same block sequence here. Any other type throws inside
        /// Run's try, and Run turns that into a failed sync.
        /// </summary>
        private ActionBlock<ISyncContext> GenerateSyncSequenceBlock(SyncType syncType) => syncType switch
        {
            SyncType.UploadOnly => DataFlow.Core.CreateBlockSequenceForUploadOnly(),
            SyncType.Full => DataFlow.Core.CreateBlockSequenceForFullorIncrementalSync(),
            SyncType.Incremental => DataFlow.Core.CreateBlockSequenceForFullorIncrementalSync(),
            _ => throw new ArgumentException("Unsupported SyncType syncType")
        };

        public static string GetSyncFinishLog(
            string appVersion,
            SyncType syncType,
            SyncState syncState,
            DateTime date,
            long contactId,
            SyncStagesInternal stage,
            Option<Exception> exception) =>
            $"App version {appVersion} | SYNC RESULT | {contactId} | {GetResult(syncState)} | {GetLogFormat(syncType)} | {date:s}{GetErrorInfo(syncState, stage)}{GetErrorInfo(exception)} |";

        /// <summary>
        /// Collects the common log file if it exists, plus the *.log files in the user directory
        /// sorted by name with the last one dropped. For example, 100.log, 200.log and 300.log
        /// yield only 100.log and 200.log.
        /// </summary>
        private void StartLogsUpload(string userLogsDirectory)
        {
            var logFiles = new List<string>();

            if (File.Exists(Constants.CommonLogFileName))
            {
                logFiles.Add(Constants.CommonLogFileName);
            }

            logFiles.AddRange(
                Directory.EnumerateFiles(userLogsDirectory, "*.log")
                    .ToList()
                    .OrderBy(e => e)
                    .SkipLast(1));

            // Files that fail to zip are dropped by Somes. When an enqueued upload's task yields
            // true, a user log named by ticks is renamed in place.
            logFiles
                .Map(log => GetCompressedLog(log))
                .Somes()
                .Iter(log => Context.LogsUploader.Enqueue(new LogUploadContext(log.filePath, log.logFile, new CancellationTokenSource()), (_, _) => { })
                .ContinueWith(async task =>
                {
                    if (await task)
                    {
                        var filename = Path.GetFileName(log.filePath);
                        if (filename != "TelvoLia.WPF.log")
                        {
                            var filenameWithoutExtension = Path.GetFileNameWithoutExtension(filename);
                            // A file named <ticks>.log becomes "yyyy-MM-dd
                            // HH_mm_ss_<ticks>.debuglog", so later runs no longer match it with
                            // *.log.
                            if (long.TryParse(filenameWithoutExtension, out var ticks))
                            {
                                DateTime time = new DateTime(ticks);
                                string filePrefix = time.ToString("yyyy-MM-dd HH_mm_ss");
                                string newFilename = filenameWithoutExtension + ".debuglog";
                                string renamedFilePath = Path.Combine(Path.GetDirectoryName(log.filePath), filePrefix + "_" + newFilename);
                                // A failed move is ignored; the file keeps its .log name and is
                                // collected again on the next run.
                                try
                                {
                                    File.Move(log.filePath, renamedFilePath);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }));
        }

        /// <summary>
        /// Returns the path together with an in-memory zip holding a single entry named after the
        /// file; any read or zip error is logged and yields None, so the caller skips that file.
        /// </summary>
        [SuppressMessage("Design", "CA1031: Do not catch general exception types", Justification = "<Pending>")]
        private Option<(string filePath, byte[] logFile)> GetCompressedLog(string filePath)
        {
            try
            {
                using (var zipMemoryStream = new MemoryStream())
                {
                    // leaveOpen true keeps the memory stream usable after the archive is disposed,
                    // and the archive must be disposed before ToArray so that the zip is fully
                    // written.
                    using (ZipArchive zip = new ZipArchive(zipMemoryStream, ZipArchiveMode.Create, true))
                    {
                        var fileInfo = new FileInfo(filePath);
                        var zipEntry = zip.CreateEntry(fileInfo.Name);
                        using (var entryStream = zipEntry.Open())
                        {
                            var fileBytes = File.ReadAllBytes(filePath);
                            entryStream.Write(fileBytes, 0, fileBytes.Length);
                        }
                    }

                    return (filePath, zipMemoryStream.ToArray());
                }
            }
            catch (Exception ex)
            {
                Context?.Logger.Error("An exception occured during log file " + filePath + " upload preparation: " + ex.Message);
                return None;
            }
        }

        /// <summary>
        /// An unknown type throws NotSupportedException with the type's LogFormat text.
        /// </summary>
        internal static SyncInfoType MapToSyncInfoType(SyncType syncType) => syncType switch
        {
            SyncType.Full => SyncInfoType.FULL,
            SyncType.Incremental => SyncInfoType.INCREMENTAL,
            SyncType.UploadOnly => SyncInfoType.UPLOAD,
            _ => throw new NotSupportedException(syncType.LogFormat)
        };

        /// <summary>
        /// Any type other than Incremental or UploadOnly is labelled FULL.
        /// </summary>
        internal static string GetLogFormat(SyncType syncType) => syncType switch
        {
            SyncType.Incremental => "INCR",
            SyncType.UploadOnly => "UPLOAD",
            _ => "FULL"
        };

        /// <summary>
        /// Yields an empty string when there is no exception, so the log line gets no error fields.
        /// </summary>
        internal static string GetErrorInfo(Option<Exception> exception) =>
            exception.Match(ex => $" | {ex.Message} | {ex.GetType().Name} | {ex.StackTrace}", () => string.Empty);

        /// <summary>
        /// Only a Failed state appends the stage name.
        /// </summary>
        internal static string GetErrorInfo(SyncState syncState, SyncStagesInternal stage) => syncState switch
        {
            SyncState.Failed => $" | {stage}",
            _ => string.Empty
        };

        /// <summary>
        /// For example, Succeeded becomes SUCCEEDED.
        /// </summary>
        internal static string GetResult(SyncState syncState) => syncState.ToString().ToUpper();
    }
}
