/*
 * Uploads one task asynchronously, reporting progress as an int and finishing through a callback
 * that receives the task and a bool.
 */
namespace TelvoLia.SDK.Interfaces.Services.Sync;
using System;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.Entities.Tasks;

public interface IUploadService
{
    Task<bool> UploadTask(
        MyTask task,
        Action<int> onUploadProgressChanged,
        Action<MyTask, bool> onUploadFinished,
        CancellationTokenSource cancellationTokenSource);
}
