using System.Text;
using PelteVia.Reusability.Events;

namespace PelteVia.Reusability.Specialized;

/// <summary>
/// An instance that wants to know when its pool hands it out, takes it back, resets or drops it.
/// </summary>
public interface ISupportsReusabilityEvents
{
    void OnReusabilityEvent(IReusableObjectPool pool, ReusableObjectEventKind eventKind);
}

/// <summary>
/// Kept inside a pooled instance: the pool it currently belongs to, so that it can return itself once.
/// </summary>
public struct ReusableObjectState<T> where T : class
{
    private IReusableObjectPool<T>? _pool;

    public ReusableObjectState(IReusableObjectPool<T>? pool) => _pool = pool;

    public void OnReusabilityEvent(T instance, IReusableObjectPool pool, ReusableObjectEventKind eventKind)
    {
        switch (eventKind)
        {
            case ReusableObjectEventKind.Acquired:
                Interlocked.Exchange(ref _pool, pool as IReusableObjectPool<T> ?? _pool);
                break;
            case ReusableObjectEventKind.Dropped:
                Interlocked.Exchange(ref _pool, null);
                break;
        }
    }

    /// <summary>
    /// Returns the instance to its pool, only the first time after it was handed out.
    /// </summary>
    public bool UnsetPoolAndReturn(T instance)
        => Interlocked.Exchange(ref _pool, null) is { } pool && pool.Return(instance);
}

/// <summary>
/// A pool whose instances are handed out bare: they return themselves, usually on Dispose.
/// </summary>
public class SpecializedReusableObjectPool<T> : ReusableObjectPool<T> where T : class
{
    public SpecializedReusableObjectPool(ReusableObjectPool? linkedPool, Func<SpecializedReusableObjectPool<T>, T> factory)
        : base(linkedPool, pool => factory((SpecializedReusableObjectPool<T>)pool))
    {
    }

    public new T Acquire() => base.Acquire().Instance;

    public new T Acquire(out T instance) => instance = Acquire();
}

/// <summary>
/// A pool of <see cref="Heap{T}"/> slots; a returned slot is emptied.
/// </summary>
public class ReusableHeapPool<T> : SpecializedReusableObjectPool<Heap<T>>
{
    public ReusableHeapPool(ReusableObjectPool? linkedPool) : base(linkedPool, _ => new Heap<T>())
    {
        OnInstanceAcquired = static (_, heap) => heap.Value = default!;
    }
}

/// <summary>
/// A <see cref="StringWriter"/> taken from a pool; disposing it empties it and hands it back.
/// </summary>
public sealed class ReusableStringWriter : StringWriter
{
    private static readonly SpecializedReusableObjectPool<ReusableStringWriter> DefaultPool = new(null, pool => new ReusableStringWriter(pool));

    private readonly IReusableObjectPool<ReusableStringWriter> _pool;
    private IFormatProvider? _formatProvider;

    private ReusableStringWriter(IReusableObjectPool<ReusableStringWriter> pool) => _pool = pool;

    public static ReusableStringWriter Rent(IFormatProvider? formatProvider = null, IReusableObjectPool<ReusableStringWriter>? pool = null)
    {
        var writer = (pool ?? DefaultPool).Acquire().Instance;
        writer._formatProvider = formatProvider;
        return writer;
    }

    public StringBuilder StringBuilder => GetStringBuilder();

    public override IFormatProvider FormatProvider => _formatProvider ?? base.FormatProvider;

    protected override void Dispose(bool disposing)
    {
        GetStringBuilder().Clear();
        _pool.Return(this);
    }
}
