using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;

namespace PelteVia;

/// <summary>
/// Hidden from IntelliSense; the methods appear as extensions on IDisposable.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class DisposableExtensions
{
    /// <summary>
    /// Esegue il metodo <see cref="IDisposable.Dispose"/> di <paramref name="disposable"/> catturando l'eventuale eccezione in <paramref name="dex"/>.
    /// </summary>
    /// <param name="dex">L'eccezione lanciata durante la distruzione, se presente.</param>
    /// <returns><see langword="true"/> se la distruzione non ha lanciato eccezioni.</returns>
    public static bool Dispose(this IDisposable disposable, [NotNullWhen(false)] out Exception? dex)
    {
        // Never throws: any exception from Dispose is returned through dex, and the result is true
        // only when dex is null.
        try
        {
            disposable.Dispose();
            dex = null;
        }
        catch (Exception ex)
        {
            dex = ex;
        }
        return dex == null;
    }

    /// <summary>
    /// Restituisce un <see cref="IAsyncDisposable"/> che emula Dispose in modo asincrono.
    /// </summary>
    /// <param name="useTaskRun">Se <see langword="true"/>, e <paramref name="disposable"/> non è distruggibile in modo asincrono nativo, esegue <see cref="Task.Run(Action)"/> su di esso in seguito, altrimenti emula Dispose alla chiamata del metodo.</param>
    /// <returns>L'<see cref="IAsyncDisposable"/> asincrona distruggibile.</returns>
    public static IAsyncDisposable ToAsyncDisposable(this IDisposable disposable, bool useTaskRun = false)
    {
        var asyncDisposable = disposable as IAsyncDisposable;
        // An object that already supports async disposal is returned as is, so its own
        // DisposeAsync runs instead of a wrapper.
        if (disposable is not IAsyncDisposable)
            return useTaskRun ? new DisposableAsyncRunWrapper(disposable) : new DisposableAsyncWrapper(disposable);
        return asyncDisposable!;
    }

    /// <summary>
    /// Returned as IAsyncDisposable, so this struct is boxed.
    /// </summary>
    private readonly struct DisposableAsyncWrapper : IAsyncDisposable
    {
        private readonly IDisposable _disposable;
        public DisposableAsyncWrapper(IDisposable disposable)
        {
            _disposable = disposable;
        }
        /// <summary>
        /// Async with no await: Dispose runs synchronously during the call, and its exception is
        /// stored in the returned ValueTask instead of being thrown.
        /// </summary>
        public async ValueTask DisposeAsync() => _disposable.Dispose();
    }

    private readonly struct DisposableAsyncRunWrapper : IAsyncDisposable
    {
        private readonly IDisposable _disposable;
        public DisposableAsyncRunWrapper(IDisposable disposable)
        {
            _disposable = disposable;
        }
        /// <summary>
        /// Task.Run moves Dispose to the thread pool, so the caller gets control back before
        /// disposal finishes.
        /// </summary>
        public ValueTask DisposeAsync() => new(Task.Run(_disposable.Dispose));
    }
}
