using System.Threading.Tasks.Sources;
using PelteVia.Reusability.Specialized;

namespace PelteVia.Threading;

/// <summary>
/// The completion side shared by every value-task completion source.
/// </summary>
public interface IBaseValueTaskCompletionSource
{
    short Token { get; }
    void SetException(Exception ex);
    void SetCanceled();
    bool TrySetException(Exception ex);
    bool TrySetCanceled();
    bool TrySetCanceled(CancellationToken cancellationToken);
    bool TrySetCanceled(OperationCanceledException canceledException);
}

public interface IValueTaskCompletionSource : IBaseValueTaskCompletionSource, IValueTaskSource
{
    ValueTask ValueTask { get; }
    void SetResult();
    bool TrySetResult();
}

public interface IValueTaskCompletionSource<T> : IBaseValueTaskCompletionSource, IValueTaskSource<T>
{
    ValueTask<T> ValueTask { get; }
    void SetResult(T result);
    bool TrySetResult(T result);
}

/// <summary>
/// What a pooled source offers its pool helper: cancel what still waits, and reset for reuse.
/// </summary>
public interface IPooledVtcs : ISupportsReusabilityEvents
{
    bool TrySetCanceled();
    void Reset();
}

public interface IPooledValueTaskCompletionSource : IValueTaskCompletionSource, IPooledVtcs, IDisposable
{
}

public interface IPooledValueTaskCompletionSource<T> : IValueTaskCompletionSource<T>, IPooledVtcs, IDisposable
{
}

public interface IValueTaskCompletionSourcePool
{
    IPooledValueTaskCompletionSource Acquire();
}

public interface IValueTaskCompletionSourcePool<T>
{
    IPooledValueTaskCompletionSource<T> Acquire();
}

/// <summary>
/// A queue of jobs that its owner runs block by block.
/// </summary>
public interface IManualTaskQueue : IAsyncDisposable
{
    int MaxConcurrency { get; set; }
    Task<T> Enqueue<T>(Func<CancellationToken, Task<T>> taskFactory, CancellationToken cancellationToken = default);
    Task Enqueue(Func<CancellationToken, Task> taskFactory, CancellationToken cancellationToken = default);
    Task RunNextBlockAsync();
    Task RunToCompletionAsync();
}

/// <summary>
/// A queue of jobs that runs them by itself in the background.
/// </summary>
public interface ITaskRunner : IAsyncDisposable
{
    int MaxConcurrency { get; set; }
    bool TryStart();
    Task<T> Enqueue<T>(Func<CancellationToken, Task<T>> taskFactory, CancellationToken cancellationToken = default);
    Task Enqueue(Func<CancellationToken, Task> taskFactory, CancellationToken cancellationToken = default);
}
