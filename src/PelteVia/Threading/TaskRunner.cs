/*
 * Runs a TaskQueue in the background. Each Enqueue releases a semaphore; the runner loop waits on
 * it, runs one block from the queue, and repeats until the dispose token is canceled. The loop
 * starts either in the constructor or on the first TryStart.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using Nito.AsyncEx;
using Nito.Disposables;
using Nito.Disposables.Internals;

namespace PelteVia.Threading;

public class TaskRunner : ITaskRunner {
  private readonly TaskQueue _queue;
  private readonly Lazy<Task> _runnerTask;
  private readonly CancellationTokenSource _disposeCts = new();
  /// <summary>
  /// The count starts at 0 and rises by one per enqueue. A single wake runs a whole block, so later
  /// wakes may find the queue empty and return at once.
  /// </summary>
  private readonly AsyncSemaphore _sem = new(0);

  public bool CancelOnDispose { get; init; } = true;

  public TaskRunner(bool createStarted = true, TaskQueueWorkload workload = default) {
    _queue = new(workload);
    _runnerTask = InitializeRunner(createStarted);
  }

  public TaskRunner(TaskQueueWorkload workload, bool createStarted = true) : this(createStarted, workload) {
  }

  public TaskRunner(int maxConcurrency, bool createStarted = true) {
    _queue = new(maxConcurrency);
    _runnerTask = InitializeRunner(createStarted);
  }

  private Lazy<Task> InitializeRunner(bool createStarted) {
    // When the runner starts at once, Value is forced here before other threads can see the Lazy,
    // so no locking is needed; otherwise ExecutionAndPublication creates a single runner even if
    // TryStart calls race.
    var runnerTask = new Lazy<Task>(() => Task.Run(RunnerTaskCore, _disposeCts.Token), createStarted ? LazyThreadSafetyMode.None : LazyThreadSafetyMode.ExecutionAndPublication);
    
    if (createStarted)
      _ = runnerTask.Value;

    return runnerTask;
  }

  protected virtual async Task OnRunningAsync(CancellationToken cancellationToken) {
    // Cancelling the dispose token makes this wait throw, which ends the loop.
    await _sem.WaitAsync(_disposeCts.Token).ConfigureAwait(false);
    await _queue.RunNextBlockAsync().ConfigureAwait(false);
  }

  private async Task RunnerTaskCore() {
    while (!_disposeCts.IsCancellationRequested)
      await OnRunningAsync(_disposeCts.Token).ConfigureAwait(false);
  }

  public bool TryStart() {
    // Returns true when the runner had not been created at the time of the check.
    var r = !_runnerTask.IsValueCreated;
    _ = _runnerTask.Value;

    return r;
  }

  public int MaxConcurrency {
    get => _queue.MaxConcurrency;
    set => _queue.MaxConcurrency = value;
  }

  public Task<T> Enqueue<T>(Func<CancellationToken, Task<T>> taskFactory, CancellationToken cancellationToken = default) {
    var r = _queue.Enqueue(taskFactory, cancellationToken);
    // The release comes after the item is queued, so the woken loop finds it.
    _sem.Release();
    
    return r;
  }

  public Task Enqueue(Func<CancellationToken, Task> taskFactory, CancellationToken cancellationToken = default) {
    var r = _queue.Enqueue(taskFactory, cancellationToken);
    _sem.Release();
    
    return r;
  }

  public ValueTask DisposeAsync(bool cancel) {
    // Cancelling stops the runner loop; the queue's own disposal still drains the remaining items.
    if (cancel)
      _disposeCts.Cancel();

    return _queue.DisposeAsync(cancel);
  }

  public ValueTask DisposeAsync() => DisposeAsync(CancelOnDispose);
}
