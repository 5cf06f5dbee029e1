/*
 * Builds ValueTasks that are already failed or canceled, each backed by a small source that
 * rethrows a captured exception, and holds a shared cancellation exception and a shared object
 * pool used by the built-in completion-source pools.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;

namespace PelteVia.Threading.Internals;
internal static class VtcsHelper {
  public static readonly OperationCanceledException ECanceled = new OperationCanceledException();
  /// <summary>
  /// The pool size is four per processor, capped at 16: 2 processors give 8, 8 or more give 16.
  /// </summary>
  public static readonly Reusability.ReusableObjectSharedPool BuiltinSharedPool = new() { MaxSize = Math.Min(16, Environment.ProcessorCount * 4) };

  /// <summary>
  /// The token 0 is never checked, because the source ignores tokens; the struct is boxed when
  /// passed as the source interface.
  /// </summary>
  public static ValueTask<T> CreateFaulted<T>(Exception exception) => new(new FaultedSource<T>(exception), 0);
  public static ValueTask CreateFaulted(Exception exception) => new(new FaultedSource<Empty>(exception), 0);


  private readonly struct FaultedSource<T> : IValueTaskSource, IValueTaskSource<T> {
    private readonly ExceptionDispatchInfo _exception;

    public FaultedSource(Exception exception) {
      _exception = ExceptionDispatchInfo.Capture(exception);
    }

    public T GetResult(short token) {
      // Throw keeps the original stack trace; the return after it only satisfies the compiler.
      _exception.Throw();
      return default!;
    }

    void IValueTaskSource.GetResult(short token) => GetResult(token);


    /// <summary>
    /// An OperationCanceledException or any subclass reports Canceled, and everything else reports
    /// Faulted, so awaiters go straight to GetResult and get the exception.
    /// </summary>
    public ValueTaskSourceStatus GetStatus(short token) => _exception.SourceException switch {
      OperationCanceledException => ValueTaskSourceStatus.Canceled,
      _ => ValueTaskSourceStatus.Faulted
    };

    /// <summary>
    /// The source is already complete, so the continuation runs at once on the calling thread and
    /// the flags are ignored.
    /// </summary>
    public void OnCompleted(Action<object?> continuation, object? state, short token, ValueTaskSourceOnCompletedFlags flags) => continuation(state);
  }
}
