/*
 * Holds deferred task factories and runs them in batches of at most MaxConcurrency. Enqueue wraps
 * each factory in a closure that completes a TaskCompletionSource. Nothing runs until
 * RunNextBlockAsync or RunToCompletionAsync is called. DisposeAsync can cancel the shared token,
 * then drains the queue and disposes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Runtime.Versioning;
using System.Net.Http.Headers;
using System.Web;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using Nito.AsyncEx;
using Nito.Disposables;
using Nito.Disposables.Internals;
using System.IO.MemoryMappedFiles;
using PelteVia.Reusability;
namespace PelteVia.Threading;

public class TaskQueue : IManualTaskQueue {
  private readonly CachedCancellationTokenSource _cts = new();
  private readonly ConcurrentQueue<Func<Task>> _queue = new();

  public bool CancelOnDispose { get; init; } = true;

  /// <summary>
  /// The field is volatile and is also accessed through Interlocked.
  /// </summary>
  private volatile int _maxConcurrency = 0;

  public TaskQueue(int maxConcurrency) {
    MaxConcurrency = maxConcurrency;
  }

  public TaskQueue(TaskQueueWorkload workload = default) {
    MaxConcurrency = workload.MaxConcurrency;
  }

  public int MaxConcurrency {
    // CompareExchange with 0 and 0 is used only as an atomic read.
    get => Interlocked.CompareExchange(ref _maxConcurrency, 0, 0);
    set {
      if (value < 0)
        throw new ArgumentException("Il valore per MaxConcurrency non può essere negativo.");

      // Zero maps to the CPU-bound limit, the thread pool's minimum worker threads; negative
      // values throw before this point.
      value = value == 0 ? TaskQueueWorkload.CpuBound.MaxConcurrency : value;

      Interlocked.Exchange(ref _maxConcurrency, value);
    }
  }

  public Task<T> Enqueue<T>(Func<CancellationToken, Task<T>> taskFactory, CancellationToken cancellationToken = default) {
    if (taskFactory == null) {
      throw new ArgumentNullException(nameof(taskFactory));
    }

    if (_cts.IsDisposed) {
      throw new ObjectDisposedException(GetType().Name);
    }

    // The caller's task completes only when the queued closure runs, so it stays pending until the
    // queue is run.
    var tcs = new TaskCompletionSource<T>();
    // The linked token cancels when either the queue's token or the caller's token is canceled.
    _queue.Enqueue(async () => {
      using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, cancellationToken);
      try {
        tcs.TrySetResult(await taskFactory(cts.Token).ConfigureAwait(false));
      } catch (OperationCanceledException) {
        // The exception is rethrown after completing tcs, so the run task also fails;
        // RunNextBlockAsync wraps each run with IgnoreUnsuccessfulAsync.
        tcs.TrySetCanceled(cts.Token);
        throw;
      } catch (Exception ex) {
        tcs.TrySetException(ex);
        throw;
      }
    });

    return tcs.Task;
  }

  public Task Enqueue(Func<CancellationToken, Task> taskFactory, CancellationToken cancellationToken = default) {
    if (taskFactory == null) {
      throw new ArgumentNullException(nameof(taskFactory));
    }

    // Adapts the factory to the generic overload by returning a null object, which is discarded.
    return Enqueue(async ct => {
      await taskFactory(ct).ConfigureAwait(false);
      return (object?)null!;
    }, cancellationToken);
  }

  public Task RunNextBlockAsync() {
    // With MaxConcurrency 4 and 10 items, successive calls run 4, 4, then 2; each call waits for
    // the slowest task in its block.
    var runningTasks = new List<Task>(MaxConcurrency);

    while (runningTasks.Count < MaxConcurrency && _queue.TryDequeue(out var taskFactory))
      runningTasks.Add(taskFactory().IgnoreUnsuccessfulAsync());

    return Task.WhenAll(runningTasks);
  }

  public async Task RunToCompletionAsync() {
    // Emptiness is checked again after each block, so items enqueued while draining also run.
    while (!_queue.IsEmpty)
      await RunNextBlockAsync().ConfigureAwait(false);
  }

  public async ValueTask DisposeAsync(bool cancel) {
    // Canceling before draining means the remaining factories still run, but they receive a
    // canceled token.
    if (cancel && !_cts.IsDisposed)
      _cts.Cancel();

    await RunToCompletionAsync().ConfigureAwait(false);
    // Disposal comes after draining; from then on, Enqueue throws ObjectDisposedException.
    _cts.Dispose();
    GC.SuppressFinalize(this);
  }

  public ValueTask DisposeAsync() => DisposeAsync(CancelOnDispose);
}
