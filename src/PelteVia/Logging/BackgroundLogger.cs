/*
 * Runs logging on one background worker thread per provider. Log filters by level and pushes a
 * closure onto an unbounded channel, and a successful push starts the worker, which drains the
 * channel in batches and calls OnParallelLog for each entry. A task that throws is pushed back,
 * and its exception ends the worker; the exception is stored for that thread and the thread's
 * termination token is cancelled, so a waiting Flush rethrows it, and the next Log starts a fresh
 * worker that retries the task. Flush blocks on an event that each push resets and that an empty
 * read sets; Dispose completes the channel and joins the worker.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;

using PelteVia.Logging.Internals;

using JetBrains.Annotations;

using Microsoft.Extensions.Logging;

namespace PelteVia.Logging;

public static class BackgroundLoggerTaskExtensions
{
    /// <summary>
    /// Runs the task with the given transaction object. If it throws, the task is pushed back onto
    /// the queue before the exception continues, so whatever drains the queue next retries it. Once
    /// the queue is completed the push is refused, and the task is not kept.
    /// </summary>
    public static void Invoke(this BackgroundLoggerTask task, object? logTransaction, IBackgroundLoggerQueue reinsertionQueue)
    {
        try
        {
            task.Invoke(logTransaction);
        }
        catch
        {
            reinsertionQueue.Push(task);
            throw;
        }
    }

    public static void Invoke(this BackgroundLoggerTask task, IBackgroundLoggerQueue reinsertionQueue) => task.Invoke(null, reinsertionQueue);
}

[PublicAPI]
public abstract class BackgroundLoggerProvider : ILoggerProvider
{
    private readonly BackgroundLoggerQueue _queue = new();

    private readonly ConcurrentDictionary<string, ILogger> _loggers = new();

    /// <summary>
    /// Keyed weakly by worker thread, so an entry lives only as long as its Thread object; the
    /// source is cancelled when that worker's body throws.
    /// </summary>
    private static readonly ConditionalWeakTable<Thread, CancellationTokenSource> ThreadTermination = new();
    /// <summary>
    /// Holds the exception that ended each worker, so Flush can rethrow it with its original stack
    /// trace.
    /// </summary>
    internal static readonly ConditionalWeakTable<Thread, ExceptionDispatchInfo>  ThreadExceptions  = new();

    private Thread? _thread;

    #region ILoggerProvider
    /// <summary>
    /// Creates one logger per category. The logger holds the provider only through a weak
    /// reference, and the static lambda receives this as an argument instead of capturing it.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => _loggers.GetOrAdd(categoryName,
        static (string category, BackgroundLoggerProvider self) => new BackgroundLogger(new WeakReference<BackgroundLoggerProvider>(self), category),
        this);
    #endregion
    public virtual void Flush()
    {
        Thread thread = EnsureThreadStarted();

        // Tokens are per thread, so this is the worker thread's source. It is cancelled only if
        // that worker's body fails.
        CancellationToken threadTermination = GetThreadTerminationSource(thread).Token;

        ExceptionDispatchInfo exceptionDispatchInfo = default!;
        try
        {
            // Returns once a read has found the channel empty. The event starts set, so a Flush
            // before any Log returns at once.
            _queue.WaitForEmpty(threadTermination);
        }
        catch (OperationCanceledException) when (ThreadExceptions.TryGetValue(thread, out exceptionDispatchInfo!))
        {
            // Rethrows the worker's own exception with its stack trace, in place of the
            // cancellation.
            exceptionDispatchInfo.Throw();
        }
        catch (OperationCanceledException) when (threadTermination.IsCancellationRequested)
        {
            throw new InvalidAsynchronousStateException($"Il thread #{thread.ManagedThreadId} ({thread.Name}) è terminato senza aver svuotato la coda.");
        }
    }


    protected virtual void OnParallelThread(IBackgroundLoggerQueue queue)
    {
        while (true)
        {
            // Blocks until an entry is readable. Null means the channel was completed and fully
            // drained, which ends the worker after Dispose.
            IEnumerable<BackgroundLoggerTask>? available = queue.PopAvailable();

            if(available is null)
                break;
            
            foreach (BackgroundLoggerTask task in available)
            {
                // A throwing task is requeued, and its exception leaves this loop, ending the
                // worker thread.
                task.Invoke(null, queue);
            }
        }
    }
    
    protected abstract void OnParallelLog<TScope, TState>(
        string category,
        IBackgroundLoggerScope<TScope> scope, 
        object? logTransaction,
        DateTimeOffset timestamp,
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter);

    /// <summary>
    /// Enqueues the write instead of doing it here. The closure captures every argument, and
    /// DateTimeOffset.UtcNow is read when the worker runs the task, not when Log is called.
    /// </summary>
    protected internal virtual void Log<TScope, TState>(
        string category,
        IBackgroundLoggerScope<TScope> scope,
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(category, logLevel))
            return;

        bool created = _queue.Push(new BackgroundLoggerTask(logTransaction =>
        {
            OnParallelLog(category, scope, logTransaction, DateTimeOffset.UtcNow, logLevel, eventId, state, exception, formatter);
        }));

        // Push is false once the queue is completed, so no worker is started after Dispose.
        if (created)
            EnsureThreadStarted();
    }

    /// <summary>
    /// A null action becomes a no-op task. Even that push resets the empty event, so a later Flush
    /// waits until the worker reaches it.
    /// </summary>
    protected bool Dispatch(BackgroundLoggerTask? action) => _queue.Push(action ?? (_ => { }));

    protected internal virtual bool IsEnabled(string category, LogLevel level) => level is not LogLevel.None;

    public virtual IDisposable? BeginScope<TScope>(ISubLogger sublogger, TScope state) =>
        (sublogger as BackgroundLogger)?.InternalBeginScope(state!);


    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
            return;

        // Completing the channel lets the worker drain what is left, see PopAvailable return null
        // and exit, so the Join below returns.
        _queue.Dispose();
        //Thread has to wait until it consumes all data
        Thread? thread = Interlocked.CompareExchange(ref _thread, null, null);
        if (thread is { IsAlive: true })
            thread.Join(); //Wait for output flush.
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private Thread EnsureThreadStarted()
    {
        // A CompareExchange whose value and comparand are both null works as an atomic read of the
        // field.
        Thread? thread = Interlocked.CompareExchange(ref _thread, null, null);
        // Loops until the field holds a thread that is unstarted or running; a stopped or aborted
        // worker gets replaced.
        while (thread is null || (thread.ThreadState & (ThreadState.Stopped | ThreadState.Aborted)) != 0)
        {
            Thread myThread = thread!;

            Thread newThread = new(static selfObj =>
            {
                try
                {
                    BackgroundLoggerProvider self = (BackgroundLoggerProvider)selfObj!;

                    Thread.CurrentThread.Name = $"{self} worker thread";
                    // A background thread, so a provider never disposed does not keep the process
                    // alive; Dispose still waits for the last writes.
                    Thread.CurrentThread.IsBackground = true;

                    self.OnParallelThread(self._queue);
                }
                catch (Exception ex)
                {
                    ThreadExceptions.AddOrUpdate(Thread.CurrentThread, ExceptionDispatchInfo.Capture(ex));
                    GetThreadTerminationSource(Thread.CurrentThread).Cancel();
                }
            });

            // Installs the new thread only if the field still holds the thread seen above. A
            // caller that loses the race adopts the winner's thread, and its own thread is never
            // started.
            Thread? original = Interlocked.CompareExchange(ref _thread, newThread, myThread);
            thread = ReferenceEquals(original, myThread) ? newThread : original;
        }

        if (thread.ThreadState == ThreadState.Unstarted)
        {
            // The lock and the second check limit Start to one call, since starting a thread twice
            // throws.
            lock (thread)
            {
                if (thread.ThreadState == ThreadState.Unstarted)
                    thread.Start(this);
            }
        }

        return thread;
    }

    private static CancellationTokenSource GetThreadTerminationSource(Thread? thread = null) => ThreadTermination.GetOrCreateValue(thread ?? Thread.CurrentThread);


    public override string ToString() => GetType().Name;
}

/// <summary>
/// Pairs a single-reader unbounded channel with a manual-reset event that signals the queue was
/// read empty. Push resets the event, and a failed TryPop sets it.
/// </summary>
class BackgroundLoggerQueue : IBackgroundLoggerQueue
{
    private static readonly UnboundedChannelOptions ChannelOptions = new()
    {
        SingleReader = true,
        SingleWriter = false,
        AllowSynchronousContinuations = true
    };

    private readonly ManualResetEventSlim        _mre     = new(true);
    private readonly Channel<BackgroundLoggerTask> _channel = Channel.CreateUnbounded<BackgroundLoggerTask>(ChannelOptions);

    public void Dispose()
    {
        _channel.Writer.TryComplete(null);
    }

    public bool Pop([NotNullWhen(true)] out BackgroundLoggerTask? task)
    {
        if (WaitForPop() && TryPop(out task))
            return true;

        task = null;
        return false;
    }

    public bool TryPop([NotNullWhen(true)] out BackgroundLoggerTask? task)
    {
        if (_channel.Reader.TryRead(out task)) return true;

        // An empty read marks the queue drained, which releases any Flush waiting in WaitForEmpty.
        _mre.Set();
        return false;
    }

    public IEnumerable<BackgroundLoggerTask>? PopAvailable() => WaitForPop() ? Inner() : null;

    public bool Push(BackgroundLoggerTask task)
    {
        // Resets before the write, so a Flush cannot find the event still set once the entry is in
        // the channel.
        _mre.Reset();
        if (_channel.Writer.TryWrite(task))
            return true;

        // A write after the channel completed is dropped; the event is set again, so a Flush
        // does not wait for it.
        if (_channel.Reader.Completion.IsCompleted)
            _mre.Set();
        return false;
    }

    /// <summary>
    /// Blocks the worker synchronously. Returns false once the writer is completed and no entries
    /// remain.
    /// </summary>
    private bool WaitForPop() => _channel.Reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult();

    public void WaitForEmpty(CancellationToken cancellationToken) => _mre.Wait(cancellationToken);

    /// <summary>
    /// Yields until a read finds the channel empty, so a batch also includes entries pushed while
    /// it drains.
    /// </summary>
    private IEnumerable<BackgroundLoggerTask> Inner()
    {
        while (TryPop(out BackgroundLoggerTask? task))
            yield return task;
    }
}
