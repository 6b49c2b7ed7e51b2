/*
 * Downloads form attachments from the API gateway into local file storage, together with any
 * markup file and a thumbnail, then marks each attachment as present on both server and client.
 * Enqueue starts the download task at once, and a semaphore lets at most ten downloads proceed
 * together. The task is also recorded in a queue that a background polling loop moves into the
 * running dictionary. Per-response counters of total and completed downloads are shared by
 * Enqueue, Download and the cancel methods, and reset to 0/0 when the last download of a batch
 * finishes. Cancellation goes through each context's CancellationTokenSource, and a failed
 * download that has not finished rolls back the attachment state and deletes its files.
 */
using LanguageExt;
using LanguageExt.Common;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.Common;
using TelvoLia.Common.Extensions;
using HeyRed.Mime;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow {
	public class AttachmentDownloader : IAttachmentDownloader {

		/// <summary>
		/// Caps both the semaphore that bounds concurrent downloads and the number of entries the
		/// worker lets into _runningTasks.
		/// </summary>
		private const int DefaultTaskConcurrency = 10;

		//fields
		private readonly IApiGW _apiGW;
		private readonly IFileManager _fileManager;
		private readonly IDataLayer _dal;
		private readonly ILogger _logger;
		private readonly Func<AccessToken> _getAccessToken;

		private readonly ThumbnailResolver _thumbnailResolver;

		/// <summary>
		/// Taken only by Worker, around the dequeue and the insertion into _runningTasks.
		/// </summary>
		private readonly object _lockObject = new object();
		private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(DefaultTaskConcurrency);

		/// <summary>
		/// Contexts the worker has moved out of the queue. Each value is a continuation that
		/// removes its own entry when the download task ends, and yields true only if the download
		/// ran to completion and returned true.
		/// </summary>
		private readonly ConcurrentDictionary<IFormAttachmentSyncContext, Task<bool>> _runningTasks = new ConcurrentDictionary<IFormAttachmentSyncContext, Task<bool>>();
		/// <summary>
		/// Every enqueued context with its already started Download task; canceled entries stay
		/// here until the worker dequeues and drops them.
		/// </summary>
		private readonly ConcurrentQueue<(IFormAttachmentSyncContext, Task<bool>)> _queuedTasks = new ConcurrentQueue<(IFormAttachmentSyncContext, Task<bool>)>();
		// Downloads whose counters were already lowered or reset, so the failure path in Download
		// does not lower them again.
		private readonly ConditionalWeakTable<IFormAttachmentSyncContext, object> _cancelCounted = new ConditionalWeakTable<IFormAttachmentSyncContext, object>();
		/// <summary>
		/// Keyed by ResponseOfflineId. The stored DownloadProgress objects are mutated in place by
		/// the update delegates, so a reference returned by GetResponseDownloadsProgress keeps
		/// changing.
		/// </summary>
		private readonly ConcurrentDictionary<string, IDownloadProgress> _responsesDownloads = new ConcurrentDictionary<string, IDownloadProgress>();

		public AttachmentDownloader(IEventBus eventBus, IApiGW apiGW, IFileManager fileManager, IDataLayer dataLayer,
			ILogger logger, Func<AccessToken> getAccessToken) {
			EventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
			_apiGW = apiGW ?? throw new ArgumentNullException(nameof(apiGW));
			_fileManager = fileManager ?? throw new ArgumentNullException(nameof(fileManager));
			_dal = dataLayer ?? throw new ArgumentNullException(nameof(dataLayer));
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_getAccessToken = getAccessToken ?? throw new ArgumentNullException(nameof(getAccessToken));

			_thumbnailResolver = new ThumbnailResolver();

			// start worker
			_ = Task.Run(Worker);
		}

		public IEventBus EventBus { get; }

		//methods
		public IEnumerable<Task<bool>> GetAllRunningAndQueuedTasks() {
			// Snapshot of queued Download tasks followed by running continuations; a context
			// already moved by the worker appears only in the running part.
			return _queuedTasks.Map(e => e.Item2)
				.Append(_runningTasks.Map(e => e.Value));
		}

		/// <summary>
		/// The queue itself is not cleared, because the worker skips canceled entries. Each
		/// context's counter is lowered once before the dictionaries are cleared; later failure
		/// paths then find the context in _cancelCounted and leave the cleared counters alone.
		/// </summary>
		public void CancelAll() {
			_queuedTasks.Iter(e => {
				e.Item1.CancellationTokenSource.Cancel();
				UpdateDownloadProgressOnCancel(e.Item1);
			});
			_runningTasks.Keys.Iter(e => {
				e.CancellationTokenSource.Cancel();
				UpdateDownloadProgressOnCancel(e);
			});
			_runningTasks.Clear();
			_responsesDownloads.Clear();
		}

		/// <summary>
		/// Each matching context is recorded in _cancelCounted before it is canceled, so Download's
		/// failure path does not lower counters that are reset to 0/0 below. Rollback of each
		/// attachment is still left to Download's failure path if the canceled task fails.
		/// </summary>
		public IEnumerable<FormAttachment> CancelAllForResponse(string responseId) {
			var result = new List<FormAttachment>();
			_queuedTasks.Filter(e => e.Item1.Attachment.ResponseOfflineId == responseId)
				.Iter(e => {
					_cancelCounted.TryAdd(e.Item1, null);
					e.Item1.CancellationTokenSource.Cancel();
					result.Add(e.Item1.Attachment);
				});
			_runningTasks.Filter(e => e.Key.Attachment.ResponseOfflineId == responseId)
				.Iter(e => {
					_cancelCounted.TryAdd(e.Key, null);
					e.Key.CancellationTokenSource.Cancel();
					// Running entries are removed at once so IsAttachmentDownloading stops
					// reporting them; queued ones drop out through their cancellation flag.
					_runningTasks.TryRemove(e.Key, out var _);
					result.Add(e.Key.Attachment);
				});
			_responsesDownloads.AddOrUpdate(
				responseId,
				new DownloadProgress {
					Total = 0,
					Completed = 0
				},
				(response, progress) => {
					progress.Total = 0;
					progress.Completed = 0;
					return progress;
				});
			return result;
		}

		/// <summary>
		/// Running entries are searched first. Only when none matches the response, question and
		/// answer is the queue searched, and only the first match found is canceled.
		/// </summary>
		public void Cancel(string responseId, long questionId, long answerId) {
			_runningTasks.Find(e =>
				e.Key.Attachment.ResponseOfflineId == responseId && e.Key.Attachment.QuestionId == questionId &&
				e.Key.Attachment.AnswerId == answerId).Match(e => {
				e.Key.CancellationTokenSource.Cancel();
				_runningTasks.TryRemove(e.Key, out _);
				UpdateDownloadProgressOnCancel(e.Key);
			}, () => {
				_queuedTasks.Find(e => e.Item1.Attachment.ResponseOfflineId == responseId && e.Item1.Attachment.QuestionId == questionId && e.Item1.Attachment.AnswerId == answerId)
					.IfSome(e => {
						e.Item1.CancellationTokenSource.Cancel();
						UpdateDownloadProgressOnCancel(e.Item1);
					});
			});
		}

		public Task<bool> Enqueue(IFormAttachmentSyncContext context) {
			// A second Enqueue for an attachment that is queued and not canceled, or running,
			// returns a completed false task and leaves the counters untouched.
			if (IsAttachmentDownloading(context.Attachment)) {
				return Task.FromResult(false);
			}
			// Example: two enqueues for one response give Total 2, Completed 0.
			_responsesDownloads.AddOrUpdate(
				context.Attachment.ResponseOfflineId,
				new DownloadProgress {
					Total = 1,
					Completed = 0
				},
				(response, progress) => {
					progress.Total += 1;
					return progress;
				});
			// Calling Download starts the work here. It waits on the semaphore, not on the worker,
			// so the queue only tracks the task.
			var t = Download(context);
			_queuedTasks.Enqueue((context, t));
			_logger.Information($"Attachment {context.Attachment.Id} queued");
			return t;
		}

		/// <summary>
		/// The fallback 0/0 object is not stored in the dictionary.
		/// </summary>
		public IDownloadProgress GetResponseDownloadsProgress(string responseId) {
			return _responsesDownloads.TryGetValue(responseId, out var progress)
				? progress
				: new DownloadProgress {
					Total = 0,
					Completed = 0
				};
		}

		public bool IsAttachmentDownloading(FormAttachment attachment) {
			// Matches by attachment Id. A running entry counts regardless of its token, since the
			// cancel methods remove running entries themselves.
			return _queuedTasks.Find(e => e.Item1.Attachment.Id == attachment.Id && !e.Item1.CancellationTokenSource.IsCancellationRequested)
				.Match(_ => true, () => {
				return _runningTasks.Find(e => e.Key.Attachment.Id == attachment.Id)
					.Match(_ => true, () => false);
				});
		}

		//background worker
		private async Task Worker() {
			// Never exits; the constructor starts it fire-and-forget, and it polls every 100 ms,
			// so a freed slot or a new entry is noticed within about that delay.
			while (true) {
				try {
					// A count equal to the cap means all slots are taken, so the loop waits and
					// polls again.
					if (_queuedTasks.IsEmpty || _runningTasks.Count == DefaultTaskConcurrency) {
						await Task.Delay(100);
						continue;
					}

					lock (_lockObject) {
						if (!_queuedTasks.TryDequeue(out var item)) {
							continue;
						}
						if (item.Item1.CancellationTokenSource.IsCancellationRequested) {
							continue;
						}
						// When another running context has the same Url, the dequeued item is not
						// added to _runningTasks and its already started Download task finishes on
						// its own.
						_runningTasks.Find(running => running.Key.Url == item.Item1.Url)
							.Match(
								running => running.Value,
								() => {
									_runningTasks.TryAdd(item.Item1, item.Item2.ContinueWith(t => {
										_runningTasks.TryRemove(item.Item1, out _);
										// A faulted or canceled task yields false instead of
										// rethrowing.
										return t.Status == TaskStatus.RanToCompletion && t.Result;
									}));
									return item.Item2;
								});
					}
				} catch (TaskCanceledException) {
				} catch(Exception exc) {
					_logger.Error(exc, "An error occured when processing download queue");
				}
				await Task.Delay(100);
			}
		}

		//helper
		private async Task<bool> Download(IFormAttachmentSyncContext context) {
			// Reset so the catch block can tell a failure before the database update from one
			// after it.
			context.Completed = false;
			var semaphoreAcquired = false;
			try {
				// Canceling while waiting here throws before the flag is set, so the catch block
				// does not release a slot it never took.
				await _semaphore.WaitAsync(context.CancellationTokenSource.Token);
				semaphoreAcquired = true;
				var cancellationToken = context.CancellationTokenSource.Token;
				var getWithRetry =
					() => _apiGW.GetAsync(_logger, context.Url, _getAccessToken().Value, cancellationToken,
						portionDownloaded:
						progress => EventBus.Publish(
							new AttachmentDownloadProgressChanged(context.Attachment.ResponseOfflineId, context.Attachment.Id, progress)));
				//Download
				var data = await getWithRetry.RunWithRetry(new[] { typeof(ObjectDisposedException) }, _logger);
				await _fileManager.AddOrUpdateFile(context.StorageKey, context.Filename,
					data.Data, string.Empty, cancellationToken); //download && store asset file
				//Markup
				await context.MarkupUrl.Match(async url => {
					await DownloadAndStoreMarkup(context, url, $"markup_{context.Filename}");
				}, async () => {
					if (context.ResreshFilesMetadata) {
						var filesMetadata = await _apiGW.GetResponseFilesMetadataAsync(_logger, context.Attachment.ResponseOnlineId, context.Response.AttachmentsUrl, cancellationToken);
						await filesMetadata.Items.Find(_ => _.QuestionId.GetValueOrDefault() == context.Attachment.QuestionId && _.AnswerId.GetValueOrDefault() == context.Attachment.AnswerId)
							.IfSomeAsync(async _ => {
								if (_.Markup != null) {
									await DownloadAndStoreMarkup(context, _.Markup.DownloadUrl, $"markup_{context.Filename}");
								}
						});
					}
				});
				var thumbFilename = $"thumb_{context.Attachment.LocalFileName}";
				var markupFilename = $"markup_{context.Attachment.LocalFileName}";
				// The full path is joined with backslashes from the storage root, storage key and
				// filename. Existence checks and thumbnail storage are handed over as callbacks.
				await _thumbnailResolver.ResolveThumbnail(
					fileName: $"{_fileManager.GetStorageRoot()}\\{context.StorageKey}\\{context.Filename}",
					mimeType: data.MimeType,
					checkThumbnailExistance: () => _fileManager.FileExists(context.StorageKey, thumbFilename),
					checkMarkupExistance: () => _fileManager.FileExists(context.StorageKey, markupFilename),
					getImageData: _fileManager.GetFileAsByteArray(context.StorageKey, context.Attachment.LocalFileName, context.CancellationTokenSource.Token),
					getMarkupData: _fileManager.GetFileAsByteArray(context.StorageKey, markupFilename, context.CancellationTokenSource.Token),
					storeThumbnail: async thumbData => {
						await _fileManager.AddOrUpdateFile(context.StorageKey,
							thumbFilename,
							thumbData, string.Empty, context.CancellationTokenSource.Token);
					},
					storageId: context.Attachment.LocalFileName);
				// A MarkupUrl set by DownloadAndStoreMarkup is persisted by this same update.
				context.Attachment.MimeType = data.MimeType;
				context.Attachment.State = AttachmentState.BothServerAndClient;
				await _dal.FormsAttachments.UpdateAsync(context.Attachment);
				// From here on, a failure is reported as a completed download rather than rolled
				// back.
				context.Completed = true;
				_logger.Information($"[Attachment downloader] Successfully downloaded {context.Url}");
				// Released before the progress update so a waiting download can start.
				_semaphore.Release();
				semaphoreAcquired = false;
				_responsesDownloads.AddOrUpdate(
					context.Attachment.ResponseOfflineId,
					new DownloadProgress {
						Total = 0,
						Completed = 0
					},
					(response, progress) => {
						// The last outstanding download resets the batch: Total 3, Completed 2
						// becomes 0/0, while Total 3, Completed 1 becomes 3/2. An entry at 0/0,
						// such as one reset by CancelAllForResponse, stays at 0/0.
						if (progress.Total - 1 == progress.Completed) {
							progress.Total = 0;
							progress.Completed = 0;
						}
						else {
							progress.Completed += progress.Total > 0 ? 1 : 0;
						}
						return progress;
					});
				EventBus.Publish(new AttachmentDownloadCompleted(context.Attachment.ResponseOfflineId, context.Attachment.Id, true));
				return true;
			} catch (Exception exc) {
				_logger.Error(exc, $"[Attachment downloader] An exception occured when downloading {context.Url}");
				if (semaphoreAcquired) {
					_semaphore.Release();
				}
				// Completed is true only when the failure came after the attachment was saved. In
				// that case the download counts as finished and is reported with progress 100.
				if (context.Completed) {
					EventBus.Publish(new AttachmentDownloadProgressChanged(context.Attachment.ResponseOfflineId,
						context.Attachment.Id, 100));
					EventBus.Publish(new AttachmentDownloadCompleted(context.Attachment.ResponseOfflineId, context.Attachment.Id, true));
				} else {
					// Lowers Total unless a cancel method already did, then reverts the state to
					// OnlyServer and removes the files.
					UpdateDownloadProgressOnCancel(context);
					await RollbackAttachmentDownload(context);
				}
				return false;
			}
		}

		/// <summary>
		/// Runs only from Download's failure path.
		/// </summary>
		private async Task RollbackAttachmentDownload(IFormAttachmentSyncContext context) {
			context.Attachment.State = AttachmentState.OnlyServer;
			await _dal.FormsAttachments.UpdateAsync(context.Attachment);
			await DeleteFileFromStorage(context.StorageKey, context.Filename);
			EventBus.Publish(new AttachmentDownloadCanceled(context.Attachment.ResponseOfflineId, context.Attachment.Id));
		}

		/// <summary>
		/// Deletes the main file and the thumb_ and markup_ files derived from the same name.
		/// </summary>
		private async Task DeleteFileFromStorage(string storageKey, string filename) {
			await _fileManager.DeleteFile(storageKey, filename);
			await _fileManager.DeleteFile(storageKey, $"thumb_{filename}");
			await _fileManager.DeleteFile(storageKey, $"markup_{filename}");
		}

		private async Task DownloadAndStoreMarkup(IFormAttachmentSyncContext context, string url, string filename) {
			try {
				// The relative markup URL is prefixed with the server URL and /gw, and the MIME
				// type is taken from the extension of the target filename.
				var markupData = await _apiGW.GetAsync(_logger, $"{_apiGW.ServerUrl}/gw{url}",
					_getAccessToken().Value,
					context.CancellationTokenSource.Token,
					mimetypeByExtension: MimeTypesMap.GetMimeType(Path.GetExtension(filename)));
				await _fileManager.AddOrUpdateFile(context.StorageKey, filename,
					markupData.Data, string.Empty, context.CancellationTokenSource.Token);
				// Set on the attachment in memory only; Download persists it with its database
				// update.
				context.Attachment.MarkupUrl = url;
			}
			catch (Exception exc) {
				_logger.Error(exc, $"[Attachment downloader] An exception occured when downloading {context.Url}");
				// Rethrown so Download treats a markup failure like a download failure.
				throw;
			}
		}

		/// <summary>
		/// Only an existing entry is decremented, at most once per download; when none exists a 0/0
		/// entry is added and no event is published. Progress -1 signals a cancellation, 100 a
		/// download that had already completed.
		/// </summary>
		private void UpdateDownloadProgressOnCancel(IFormAttachmentSyncContext context) {
			// TryAdd fails for a context already recorded, which makes every later call for it a
			// no-op.
			if (!_cancelCounted.TryAdd(context, null)) {
				return;
			}
			_responsesDownloads.AddOrUpdate(
				context.Attachment.ResponseOfflineId,
				new DownloadProgress {
					Total = 0,
					Completed = 0
				},
				(response, progress) => {
					// Only Total is lowered: 3/1 becomes 2/1, so the next successful download
					// finds Total - 1 == Completed and resets the batch.
					progress.Total -= 1;
					EventBus.Publish(new AttachmentDownloadProgressChanged(context.Attachment.ResponseOfflineId, context.Attachment.Id, context.Completed ? 100 : -1));
					return progress;
				});
		}
	}
}
