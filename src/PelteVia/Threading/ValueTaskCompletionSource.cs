/*
 * Completion sources built on BaseValueTaskCompletionSource. The non-generic one uses Empty as its
 * result type. Static helpers produce completed, canceled or faulted ValueTasks through
 * VtcsHelper. Rent and GetSystemPool give out pooled sources from built-in pools linked to the
 * shared pool.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using PelteVia.Threading.Internals;

namespace PelteVia.Threading;

public class ValueTaskCompletionSource : BaseValueTaskCompletionSource<Empty>, IValueTaskCompletionSource {
    /// <summary>
    /// Each access creates a new ValueTask bound to the current Token; the property is virtual so a
    /// subclass can wrap it, as the pooled generic source does.
    /// </summary>
    public virtual System.Threading.Tasks.ValueTask ValueTask => new(this, Token);

    /// <summary>
    /// default(Empty) stands in for the missing result.
    /// </summary>
    public void SetResult() => SetResult(default(Empty));
    public bool TrySetResult() => TrySetResult(default(Empty));

    /// <summary>
    /// A default ValueTask is already completed successfully and needs no source.
    /// </summary>
    public static System.Threading.Tasks.ValueTask CompletedValueTask => default;

    [MethodImpl(MethodImplOptions.AggressiveInlining), Obsolete("Preferire: CompletedValueTask")]
    public static System.Threading.Tasks.ValueTask FromResult() => CompletedValueTask;

    /// <summary>
    /// Every call shares the single ECanceled instance, and the resulting task reports Canceled.
    /// </summary>
    public static System.Threading.Tasks.ValueTask FromCanceled() => VtcsHelper.CreateFaulted(VtcsHelper.ECanceled);
    /// <summary>
    /// A new exception carrying the token is made on each call; whether the token is actually
    /// canceled is not checked.
    /// </summary>
    public static System.Threading.Tasks.ValueTask FromCanceled(CancellationToken cancellationToken) => VtcsHelper.CreateFaulted(new OperationCanceledException(cancellationToken));
    public static System.Threading.Tasks.ValueTask FromCanceled(OperationCanceledException canceledException) => VtcsHelper.CreateFaulted(canceledException);

    public static System.Threading.Tasks.ValueTask FromException(Exception exception) => VtcsHelper.CreateFaulted(exception);

    /// <summary>
    /// The result is wrapped directly, with no source object.
    /// </summary>
    public static System.Threading.Tasks.ValueTask<T> FromResult<T>(T result) => new(result);

    public static System.Threading.Tasks.ValueTask<T> FromCanceled<T>() => VtcsHelper.CreateFaulted<T>(VtcsHelper.ECanceled);
    public static System.Threading.Tasks.ValueTask<T> FromCanceled<T>(CancellationToken cancellationToken) => VtcsHelper.CreateFaulted<T>(new OperationCanceledException(cancellationToken));

    public static System.Threading.Tasks.ValueTask<T> FromException<T>(Exception exception) => VtcsHelper.CreateFaulted<T>(exception);

    /// <summary>
    /// Noleggia un nuovo <see cref="PooledValueTaskCompletionSource"/>.
    /// Dopo l'utilizzo, il <see cref="PooledValueTaskCompletionSource"/> viene automaticamente dichiarato per al riciclo.
    /// <para/>
    /// Il riciclo non avviene se il <see cref="PooledValueTaskCompletionSource"/> non è stato utilizzato (GetResult non è stato invocato).
    /// </summary>
    public static IPooledValueTaskCompletionSource Rent() => Pool.Builtin.Acquire();
    /// <inheritdoc cref="Rent()"/>
    /// <typeparam name="T">Tipo di risultato</typeparam>
    public static IPooledValueTaskCompletionSource<T> Rent<T>() => Pool<T>.Builtin.Acquire();

    /// <summary>
    /// Restituisce il pool di sistema per <see cref="PooledValueTaskCompletionSource"/>.
    /// Alternativamente, puoi utilizzare sia il metodo <see cref="Rent"/> che <see cref="Rent{T}"/>, per creare un nuovo <see cref="PooledValueTaskCompletionSource"/>
    /// </summary>
    /// <returns>Pool di sistema da utilizzare</returns>
    public static Pool GetSystemPool() => Pool.Builtin;
    /// <inheritdoc cref="GetSystemPool"/>
    public static Pool<T> GetSystemPool<T>() => Pool<T>.Builtin;

    /// <summary>
    /// The factory casts the pool it receives back to Pool, so it works only when called with a
    /// Pool instance.
    /// </summary>
    public class Pool : Reusability.Specialized.SpecializedReusableObjectPool<PooledValueTaskCompletionSource>, IValueTaskCompletionSourcePool {
        public Pool(Reusability.ReusableObjectPool? linkedPool = null) : base(linkedPool, pool => new PooledValueTaskCompletionSource((Pool)pool)) {
        }

        /// <summary>
        /// The built-in pool is linked to the shared pool sized at four per processor, with a cap
        /// of 16.
        /// </summary>
        internal static readonly Pool Builtin = new(VtcsHelper.BuiltinSharedPool);

        IPooledValueTaskCompletionSource IValueTaskCompletionSourcePool.Acquire() => Acquire();
    }
    public class Pool<T> : Reusability.Specialized.SpecializedReusableObjectPool<PooledValueTaskCompletionSource<T>>, IValueTaskCompletionSourcePool<T> {
        public Pool(Reusability.ReusableObjectPool? linkedPool = null) : base(linkedPool, pool => new PooledValueTaskCompletionSource<T>((Pool<T>)pool)) {
        }

        /// <summary>
        /// Static fields of a generic class are separate for each closed type, so each T gets its
        /// own built-in pool.
        /// </summary>
        internal static readonly Pool<T> Builtin = new(VtcsHelper.BuiltinSharedPool);

        /// <summary>
        /// Exposes the concrete Acquire result through the interface.
        /// </summary>
        IPooledValueTaskCompletionSource<T> IValueTaskCompletionSourcePool<T>.Acquire() => Acquire();
    }
}

public class ValueTaskCompletionSource<T> : BaseValueTaskCompletionSource<T>, IValueTaskCompletionSource<T> {
    /// <summary>
    /// These public methods forward to the base implementations.
    /// </summary>
    public void SetResult(T result) => base.SetResult(result);
    public bool TrySetResult(T result) => base.TrySetResult(result);


    /// <summary>
    /// The token here comes from _helper.Version rather than from Token.
    /// </summary>
    public virtual System.Threading.Tasks.ValueTask<T> ValueTask => new(this, _helper.Version);
}
