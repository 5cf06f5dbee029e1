using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace PelteVia;

/// <summary>
/// Hidden from IntelliSense; the methods appear as extensions on ILibAsyncDisposable types.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class LibAsyncDisposableExtensions
{
    /// <summary>
    /// Rende un LibAsyncDisposable un IDisposable wrappandolo nello stesso per richiamare le chiamate IAsyncDisposable quando necessario.
    /// </summary>
    /// <remarks>
    /// Attenzione, non è possibile eseguire il DisposeAsync da un metodo Dispose.<br/>
    /// Se è necessario distruggere il LibDisposable in tale modo, è necessario emularlo manualmente.<br/>
    /// È consigliabile utilizzare il riscontro <see langword="await"/> <see langword="using"/> se possibile.<br/>
    /// Metodi come <see cref="DisposeAllAsync{TAsyncDisposable}(IEnumerable{TAsyncDisposable}, bool, PelteVia.Threading.WhenAllExceptionPolicy)"/> effettuano questo emulando lo snippet seguente:<br/>
    /// <code>
    /// if (lib is IAsyncDisposable asyncDispose)
    /// {
    ///   await asyncDispose.DisposeAsync().ConfigureAwait(false);
    /// }
    /// else
    /// {
    ///   lib.Dispose();
    /// }
    /// </code>
    /// </remarks>
    [SuppressMessage("Performance", "CA1852", Justification = "Sono agnostico a runtime.")]
    public static IDisposableAsyncDisposable ToDisposable<TValue>(this TValue libraryAsyncDisposable)
        where TValue : IDisposable, ILibAsyncDisposable
    {
        // The struct wrapper is boxed into the interface. Dispose and DisposeAsync each forward to
        // the matching method of the same instance.
        return new DisposableAsyncDisposableWrapper<TValue> { Instance = libraryAsyncDisposable };
    }
    /// <summary>
    /// Trasforma un <see cref="ILibAsyncDisposable"/> in un <see cref="IAsyncDisposable"/>.
    /// </summary>
    public static IAsyncDisposable ToAsyncDisposable(this ILibAsyncDisposable libAsyncDisposable)
    {
        // The wrapper holds the instance by reference, so disposing it disposes the original.
        return new AsyncDisposableWrapper { Instance = libAsyncDisposable };
    }

    /// <summary>
    /// Lets one value serve both using and await using.
    /// </summary>
    public interface IDisposableAsyncDisposable : IDisposable, IAsyncDisposable;
    private readonly struct DisposableAsyncDisposableWrapper<T> : IDisposableAsyncDisposable
        where T : IDisposable, ILibAsyncDisposable
    {
        internal T Instance { get; init; }
        public void Dispose() => Instance.Dispose();
        /// <summary>
        /// Adapts the library's own result to the ValueTask that IAsyncDisposable requires.
        /// </summary>
        public ValueTask DisposeAsync() => Instance.DisposeAsync().ValueTask;
    }
    private readonly struct AsyncDisposableWrapper : IAsyncDisposable
    {
        internal ILibAsyncDisposable Instance { get; init; }
        /// <summary>
        /// The debugger steps over this forwarder straight into the wrapped instance.
        /// </summary>
        [DebuggerHidden, DebuggerStepThrough]
        public ValueTask DisposeAsync() => Instance.DisposeAsync().ValueTask;
    }
}
