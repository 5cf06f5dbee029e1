using System.Collections.Concurrent;
using PelteVia.Reusability.Events;
using PelteVia.Reusability.Specialized;

namespace PelteVia.Reusability;

/// <summary>
/// A pool of reusable instances, seen without its instance type.
/// </summary>
public interface IReusableObjectPool
{
    /// <summary>How many returned instances the pool keeps at most; past it they are dropped.</summary>
    int MaxSize { get; set; }
    /// <summary>How many instances the pool creates ahead, on its first acquire.</summary>
    int MinSize { get; set; }
}

/// <inheritdoc cref="IReusableObjectPool"/>
public interface IReusableObjectPool<T> : IReusableObjectPool
{
    ReusableObject<T> Acquire();
    bool Return(T instance);
}

/// <summary>
/// An instance rented from a pool; disposing it hands the instance back.
/// </summary>
public readonly struct ReusableObject<T> : IDisposable
{
    public ReusableObject(IReusableObjectPool<T>? pool, T instance)
    {
        Pool = pool;
        Instance = instance;
    }

    public IReusableObjectPool<T>? Pool { get; }
    public T Instance { get; }

    public void Dispose() => Pool?.Return(Instance);

    public static implicit operator T(ReusableObject<T> reusable) => reusable.Instance;
}

/// <summary>
/// Base of every pool: counts the instances it keeps, so that it can also bound the pools linked to it.
/// </summary>
public abstract class ReusableObjectPool : IReusableObjectPool, IDisposable
{
    private int _maxSize = Math.Max(2, Environment.ProcessorCount * 2);
    private int _keptCount;

    protected ReusableObjectPool(ReusableObjectPool? linkedPool = null) => LinkedPool = linkedPool;

    /// <summary>
    /// The pool whose size bounds what this pool keeps, besides its own size.
    /// </summary>
    public ReusableObjectPool? LinkedPool { get; }

    public int MaxSize
    {
        get => Volatile.Read(ref _maxSize);
        set => Volatile.Write(ref _maxSize, value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(MaxSize)));
    }

    public int MinSize { get; set; }

    public int Count => Volatile.Read(ref _keptCount);

    /// <summary>
    /// Takes a place for one more kept instance, here and in the linked pool.
    /// </summary>
    protected bool TryReserve()
    {
        if (Interlocked.Increment(ref _keptCount) > MaxSize)
        {
            Interlocked.Decrement(ref _keptCount);
            return false;
        }
        if (LinkedPool is { } linked && !linked.TryReserve())
        {
            Interlocked.Decrement(ref _keptCount);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Frees the place of a kept instance that leaves the pool.
    /// </summary>
    protected void Release()
    {
        Interlocked.Decrement(ref _keptCount);
        LinkedPool?.Release();
    }

    public virtual void Dispose() { }
}

/// <summary>
/// A pool that holds no instances of its own: typed pools linked to it share its size.
/// </summary>
public class ReusableObjectSharedPool : ReusableObjectPool
{
}

/// <summary>
/// A pool of <typeparamref name="T"/> instances made by a factory, handed out and taken back.
/// </summary>
public class ReusableObjectPool<T> : ReusableObjectPool, IReusableObjectPool<T>
{
    private readonly ConcurrentQueue<T> _instances = new();
    private readonly Func<IReusableObjectPool<T>, T> _factory;
    private int _warmedUp;

    public ReusableObjectPool(Func<IReusableObjectPool<T>, T> factory) : this(null, factory) { }

    public ReusableObjectPool(ReusableObjectPool? linkedPool, Func<IReusableObjectPool<T>, T> factory) : base(linkedPool)
        => _factory = factory ?? throw new ArgumentNullException(nameof(factory));

    /// <summary>Runs on every instance handed out, new or reused.</summary>
    public ReusableObjectEvent<T>? OnInstanceAcquired { get; set; }
    /// <summary>Runs on every instance the pool lets go instead of keeping it.</summary>
    public ReusableObjectEvent<T>? OnInstanceDropped { get; set; }

    public ReusableObject<T> Acquire()
    {
        if (Interlocked.Exchange(ref _warmedUp, 1) == 0)
            for (var i = 0; i < MinSize; i++)
                Return(_factory(this));

        if (!TryTake(out var instance))
            instance = _factory(this);

        OnAcquired(instance);
        return new ReusableObject<T>(this, instance);
    }

    public ReusableObject<T> Acquire(out T instance)
    {
        var reusable = Acquire();
        instance = reusable.Instance;
        return reusable;
    }

    /// <summary>
    /// Hands out a kept instance only: false when the pool keeps none.
    /// </summary>
    public bool TryAcquire(out T instance)
    {
        if (!TryTake(out instance!))
            return false;

        OnAcquired(instance);
        return true;
    }

    /// <summary>
    /// Takes an instance back; false when the pool is full (or disposed) and the instance is dropped.
    /// </summary>
    public bool Return(T instance)
    {
        if (!_disposed && TryReserve())
        {
            Notify(instance, ReusableObjectEventKind.Returning);
            Notify(instance, ReusableObjectEventKind.Reset);
            _instances.Enqueue(instance);
            return true;
        }

        Drop(instance);
        return false;
    }

    private bool _disposed;

    public override void Dispose()
    {
        _disposed = true;
        while (TryTake(out var instance))
            Drop(instance);
    }

    private bool TryTake(out T instance)
    {
        if (!_instances.TryDequeue(out instance!))
            return false;

        Release();
        return true;
    }

    private void OnAcquired(T instance)
    {
        Notify(instance, ReusableObjectEventKind.Acquired);
        OnInstanceAcquired?.Invoke(this, instance);
    }

    private void Drop(T instance)
    {
        Notify(instance, ReusableObjectEventKind.Dropped);
        OnInstanceDropped?.Invoke(this, instance);
    }

    private void Notify(T instance, ReusableObjectEventKind eventKind)
    {
        if (instance is ISupportsReusabilityEvents supportsEvents)
            supportsEvents.OnReusabilityEvent(this, eventKind);
    }
}
