using System;
using System.Threading;

namespace PelteVia.Threading;

/// <summary>
/// A thread-safe wrapper around a <see cref="CancellationTokenSource"/>, that caches its <see cref="CancellationToken"/>.
/// </summary>
public sealed class CachedCancellationTokenSource : IDisposable
{
    private CancellationTokenSource? _cts;
    
    /// <summary>
    /// Gets or init-only sets whether the underlying <see cref="CancellationToken"/> is canceled when calling <see cref="Dispose"/> OR <see cref="IDisposable.Dispose"/>.
    /// </summary>
    public bool CancelOnDispose { get; init; }
    
    /// <summary>
    /// Captured once at construction so reading it never throws, even after disposal.
    /// </summary>
    public CancellationToken Token { get; }

    public CachedCancellationTokenSource(CancellationTokenSource? cts = null)
    {
        _cts = cts ?? new CancellationTokenSource();
        Token = _cts.Token;
    }
    
    public CachedCancellationTokenSource(CancellationToken linkedToken) : this(CancellationTokenSource.CreateLinkedTokenSource(linkedToken)) { }

    public CachedCancellationTokenSource(params CancellationToken[] linkedTokens) : this(CancellationTokenSource.CreateLinkedTokenSource(linkedTokens)) { }

    public CachedCancellationTokenSource(TimeSpan delay) : this(new CancellationTokenSource(delay)) { }

    public CachedCancellationTokenSource(int millisecondsDelay) : this(new CancellationTokenSource(millisecondsDelay)) { }
    
    public bool IsCancellationRequested => Token.IsCancellationRequested;

    /// <summary>
    /// The CompareExchange with null, null is an atomic read; once disposed every forwarding member
    /// throws ObjectDisposedException.
    /// </summary>
    private CancellationTokenSource Source => Interlocked.CompareExchange(ref _cts, null, null) ?? throw new ObjectDisposedException(GetType().Name);
    
    public void Cancel() => Source.Cancel();
    
    public void Cancel(bool throwOnFirstException) => Source.Cancel(throwOnFirstException);
    
    public void CancelAfter(TimeSpan delay) => Source.CancelAfter(delay);
    
    public void CancelAfter(int millisecondsDelay) => Source.CancelAfter(millisecondsDelay);

    public bool IsDisposed => Interlocked.CompareExchange(ref _cts, null, null) == null;
    
    /// <summary>
    /// Only releases the sources resources if it has not yet been disposed.
    /// </summary>
    /// <returns>False, if already disposed.</returns>
    public bool Dispose()
    {
        // Exchange ensures exactly one caller gets the source, so concurrent Dispose calls release
        // it once and the rest return false.
        CancellationTokenSource? cts = Interlocked.Exchange(ref _cts, null);
        if (cts is null)
        {
            return false;
        }

        using (cts)
        {
            if (CancelOnDispose)
            {
                // Cancelling inside the using block happens before the source is disposed, since a
                // disposed source cannot be cancelled.
                cts.Cancel(throwOnFirstException: false);
            }
        }

        return true;
    }

    void IDisposable.Dispose() => Dispose();
}
