/*
 * Abstract records wrapping one value; the disposable variant disposes its value on the first
 * Dispose call only, ignoring later calls.
 */
using LanguageExt;
using System;

namespace TelvoLia.SDK.DTO;

public abstract record Val<T>(T Value);

public abstract record DisposableVal<T>(T Value) : IDisposable
        where T : IDisposable
{
    private bool disposed;

    public void Dispose()
    {
        if (!disposed)
        {
            disposed = true;
            this.Value.Dispose();
        }
    }
}
