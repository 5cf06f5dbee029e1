/*
 * Keeps a replaceable CachedCancellationTokenSource so one long-lived object can hand out fresh
 * tokens. Reset swaps in a new inner source atomically and disposes the old one, canceling it
 * first if the flag is set. Token and the cancel methods go to whichever source is current, so a
 * token read before a Reset stays bound to the old source. After Dispose, members reading Source
 * throw ObjectDisposedException, though a later Reset installs a source again.
 */
using System;
using System.Threading;

namespace PelteVia.Threading;

/// <summary>
/// A wrapper around a <see cref="CancellationTokenSource"/>, that caches its <see cref="CancellationToken"/> until its source has been replaced.
/// </summary>
public sealed class ResettableCancellationTokenSource : IDisposable
{
    private CachedCancellationTokenSource? _cts;
    
    /// <summary>
    /// Gets or init-only sets whether the underlying <see cref="CancellationToken"/> is canceled when it is replaced OR when <see cref="Dispose"/> OR <see cref="IDisposable.Dispose"/> is called.
    /// </summary>
    public bool CancelOnResetOrDispose { get; init; }

    public ResettableCancellationTokenSource(CancellationTokenSource? cts = null)
    {
        // Object initializers run after the constructor body, so CancelOnResetOrDispose is still
        // false here and this first inner source never cancels on its own dispose; Reset and
        // Dispose cancel it themselves when the flag is set.
        _cts = new CachedCancellationTokenSource(cts)
        {
            CancelOnDispose = CancelOnResetOrDispose
        };
    }

    public ResettableCancellationTokenSource(CancellationToken linkedToken) : this(CancellationTokenSource.CreateLinkedTokenSource(linkedToken)) { }

    public ResettableCancellationTokenSource(params CancellationToken[] linkedTokens) : this(CancellationTokenSource.CreateLinkedTokenSource(linkedTokens)) { }

    public ResettableCancellationTokenSource(TimeSpan delay) : this(new CancellationTokenSource(delay)) { }

    public ResettableCancellationTokenSource(int millisecondsDelay) : this(new CancellationTokenSource(millisecondsDelay)) { }

    private CachedCancellationTokenSource Source => Interlocked.CompareExchange(ref _cts, null, null) ?? throw new ObjectDisposedException(GetType().Name);

    public CancellationToken Token => Source.Token;
    
    public bool IsCancellationRequested => Token.IsCancellationRequested;

    public ResettableCancellationTokenSource Reset(CancellationTokenSource? cts = null)
    {
        CachedCancellationTokenSource newCts = new CachedCancellationTokenSource(cts)
        {
            CancelOnDispose = CancelOnResetOrDispose
        };

        // Exchange gives each concurrent Reset a distinct old source, so each one is canceled and
        // disposed once.
        CachedCancellationTokenSource? oldCts = Interlocked.Exchange(ref _cts, newCts);
        // Sources made by Reset already cancel in their own Dispose when the flag is set; only the
        // constructor's source needs this explicit cancel.
        if (oldCts is not null && CancelOnResetOrDispose && !oldCts.CancelOnDispose)
        {
            oldCts.Cancel(throwOnFirstException: false);
        }

        // Disposing the old source also disposes the CancellationTokenSource it owns; a null
        // oldCts, left by Dispose, is skipped by using.
        using (oldCts) { return this; }
    }

    public ResettableCancellationTokenSource Reset(CancellationToken linkedToken) => Reset(CancellationTokenSource.CreateLinkedTokenSource(linkedToken));

    public ResettableCancellationTokenSource Reset(params CancellationToken[] linkedTokens) => Reset(CancellationTokenSource.CreateLinkedTokenSource(linkedTokens));

    public ResettableCancellationTokenSource Reset(TimeSpan delay) => Reset(new CancellationTokenSource(delay));

    public ResettableCancellationTokenSource Reset(int millisecondsDelay) => Reset(new CancellationTokenSource(millisecondsDelay));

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
        CachedCancellationTokenSource? cts = Interlocked.Exchange(ref _cts, null);
        if (cts is not null && CancelOnResetOrDispose && !cts.CancelOnDispose)
        {
            cts.Cancel(throwOnFirstException: false);
        }

        // Yields true only for the first call; later calls find _cts null and return false.
        return cts?.Dispose() == true;
    }

    void IDisposable.Dispose() => Dispose();
}
