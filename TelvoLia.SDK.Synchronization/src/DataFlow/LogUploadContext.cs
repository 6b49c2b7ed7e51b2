/*
 * Wraps a log file's name and bytes for upload, with empty outcome callbacks.
 */
using System;
using System.Threading;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow;

/// <summary>
/// The key adds a local timestamp to the second, so uploads of one file made in different seconds
/// get distinct keys.
/// </summary>
public record LogUploadContext
(
    string Filename,
    byte[] Data,
    CancellationTokenSource CancellationTokenSource
) : UploadContextBase<string>(
        $"{Filename}.{DateTimeOffset.Now:yyyyMMdd-HHmmss}",
        Filename,
        CancellationTokenSource,
        _ => {},
        () => {},
        () => {}
), ILogUploadContext
{
    public override string ToString() => "Log file " + Filename;
}
