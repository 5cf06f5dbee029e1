/*
 * Names a workload kind and turns it into a concurrency limit read from the thread pool's minimum
 * thread counts. Kind 0 is CPU-bound, so default(TaskQueueWorkload) behaves as CpuBound.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks.Sources;
using Nito.AsyncEx;
using Nito.Disposables;
using Nito.Disposables.Internals;

namespace PelteVia.Threading;

public readonly struct TaskQueueWorkload {
  public static TaskQueueWorkload CpuBound { get; } = new(_cpuBound);
  public static TaskQueueWorkload IoBound { get; } = new(_ioBound);

  private const byte _cpuBound = 0;
  private const byte _ioBound = 1;

  private readonly byte _type;
  private TaskQueueWorkload(byte type) => _type = type;

  /// <summary>
  /// Any byte other than the two known kinds gives 1.
  /// </summary>
  public int MaxConcurrency => _type switch {
    _cpuBound => GetCpuBoundConcurrency(),
    _ioBound => GetIoBoundConcurrency(),

    _ => 1
  };

  /// <summary>
  /// Reads the minimum worker thread count on every call, so the value follows later
  /// ThreadPool.SetMinThreads changes.
  /// </summary>
  private static int GetCpuBoundConcurrency() {
    int workerThreads, ioThreads;
    ThreadPool.GetMinThreads(out workerThreads, out ioThreads);
    return workerThreads;
  }

  /// <summary>
  /// Uses the minimum I/O completion thread count.
  /// </summary>
  private static int GetIoBoundConcurrency() {
    int workerThreads, ioThreads;
    ThreadPool.GetMinThreads(out workerThreads, out ioThreads);
    return ioThreads;
  }
}
