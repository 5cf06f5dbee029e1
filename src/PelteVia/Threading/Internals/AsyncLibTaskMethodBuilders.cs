using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PelteVia.Threading.Internals;

/// <summary>
/// Represents a builder for asynchronous methods that return an LibTask.
/// </summary>
[StructLayout(LayoutKind.Auto)]
[DebuggerNonUserCode]
[EditorBrowsable(EditorBrowsableState.Never)]
public struct AsyncLibTaskMethodBuilder {
    /// <summary>
    /// This wraps the standard Task builder and passes each call through to it, so async methods
    /// that return LibTask run exactly like Task methods.
    /// </summary>
    private System.Runtime.CompilerServices.AsyncTaskMethodBuilder _methodBuilder;

    /// <summary>
    /// Creates an instance of the AsyncLibTaskMethodBuilder struct.
    /// </summary>
    /// <returns>An instance of AsyncLibTaskMethodBuilder.</returns>
    public static AsyncLibTaskMethodBuilder Create() => new() {
        _methodBuilder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create()
    };

    /// <summary>
    /// Begins running the builder with the associated state machine.
    /// </summary>
    /// <typeparam name="TStateMachine">The type of the state machine.</typeparam>
    /// <param name="stateMachine">The state machine instance, passed by reference.</param>
    public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _methodBuilder.Start(ref stateMachine);

    /// <summary>
    /// Associates the builder with the specified state machine.
    /// </summary>
    /// <param name="stateMachine">The state machine instance to associate with the builder.</param>
    public void SetStateMachine(IAsyncStateMachine stateMachine) => _methodBuilder.SetStateMachine(stateMachine);

    /// <summary>
    /// Marks the task as successfully completed.
    /// </summary>
    public void SetResult() => _methodBuilder.SetResult();

    /// <summary>
    /// Marks the task as failed and binds the specified exception to the task.
    /// </summary>
    /// <param name="exception">The exception to bind to the task.</param>
    public void SetException(Exception exception) => _methodBuilder.SetException(exception);

    /// <summary>
    /// Gets an LibTask representing the underlying Task.
    /// </summary>
    public LibTask Task => new LibTask(_methodBuilder.Task);

    /// <summary>
    /// Schedules the state machine to proceed to the next action when the specified awaiter completes.
    /// </summary>
    /// <typeparam name="TAwaiter">The type of the awaiter.</typeparam>
    /// <typeparam name="TStateMachine">The type of the state machine.</typeparam>
    /// <param name="awaiter">The awaiter.</param>
    /// <param name="stateMachine">The state machine.</param>
    public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine =>
        _methodBuilder.AwaitOnCompleted(ref awaiter, ref stateMachine);

    /// <summary>
    /// Schedules the state machine to proceed to the next action when the specified awaiter completes.
    /// </summary>
    /// <typeparam name="TAwaiter">The type of the awaiter.</typeparam>
    /// <typeparam name="TStateMachine">The type of the state machine.</typeparam>
    /// <param name="awaiter">The awaiter.</param>
    /// <param name="stateMachine">The state machine.</param>
    [System.Security.SecuritySafeCritical, DebuggerStepThrough]
    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : ICriticalNotifyCompletion
                                                                                                                where TStateMachine : IAsyncStateMachine =>
        _methodBuilder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
}

/// <summary>
/// Represents a builder for asynchronous methods that return an LibTask<TResult>.
/// </summary>
/// <typeparam name="T">The type of the result produced by the task.</typeparam>
[StructLayout(LayoutKind.Auto)]
[DebuggerNonUserCode]
[EditorBrowsable(EditorBrowsableState.Never)]
public struct AsyncLibTaskMethodBuilder<T> {
    /// <summary>
    /// This wraps the standard Task&lt;T&gt; builder and passes each call through to it; the result
    /// type T is the one the async method returns.
    /// </summary>
    private AsyncTaskMethodBuilder<T> _methodBuilder;

    /// <summary>
    /// Creates an instance of the AsyncLibTaskMethodBuilder<T> struct.
    /// </summary>
    /// <returns>An instance of AsyncLibTaskMethodBuilder<T>.</returns>
    [DebuggerStepThrough]
    public static AsyncLibTaskMethodBuilder<T> Create() => new() {
        _methodBuilder = AsyncTaskMethodBuilder<T>.Create()
    };

    /// <summary>
    /// Begins running the builder with the associated state machine.
    /// </summary>
    /// <typeparam name="TStateMachine">The type of the state machine.</typeparam>
    /// <param name="stateMachine">The state machine instance, passed by reference.</param>
    public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _methodBuilder.Start(ref stateMachine);

    /// <summary>
    /// Associates the builder with the specified state machine.
    /// </summary>
    /// <param name="stateMachine">The state machine instance to associate with the builder.</param>
    public void SetStateMachine(IAsyncStateMachine stateMachine) => _methodBuilder.SetStateMachine(stateMachine);

    /// <summary>
    /// Marks the task as successfully completed.
    /// </summary>
    /// <param name="result">The result to use to complete the task.</param>
    public void SetResult(T result) => _methodBuilder.SetResult(result);

    /// <summary>
    /// Marks the task as failed and binds the specified exception to the task.
    /// </summary>
    /// <param name="exception">The exception to bind to the task.</param>
    public void SetException(Exception exception) => _methodBuilder.SetException(exception);

    /// <summary>
    /// Gets an LibTask<T> representing the underlying Task<T>.
    /// </summary>
    public LibTask<T> Task => new LibTask<T>(_methodBuilder.Task);

    /// <summary>
    /// Schedules the state machine to proceed to the next action when the specified awaiter completes.
    /// </summary>
    /// <typeparam name="TAwaiter">The type of the awaiter.</typeparam>
    /// <typeparam name="TStateMachine">The type of the state machine.</typeparam>
    /// <param name="awaiter">The awaiter.</param>
    /// <param name="stateMachine">The state machine.</param>
    public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine =>
        _methodBuilder.AwaitOnCompleted(ref awaiter, ref stateMachine);

    /// <summary>
    /// Schedules the state machine to proceed to the next action when the specified awaiter completes.
    /// </summary>
    /// <typeparam name="TAwaiter">The type of the awaiter.</typeparam>
    /// <typeparam name="TStateMachine">The type of the state machine.</typeparam>
    /// <param name="awaiter">The awaiter.</param>
    /// <param name="stateMachine">The state machine.</param>
    [System.Security.SecuritySafeCritical, DebuggerStepThrough]
    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : ICriticalNotifyCompletion
                                                                                                                where TStateMachine : IAsyncStateMachine =>
        _methodBuilder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
}

/// <summary>
/// Represents a builder for asynchronous methods that return an LibValueTask.
/// </summary>
[StructLayout(LayoutKind.Auto)]
[DebuggerNonUserCode]
[EditorBrowsable(EditorBrowsableState.Never)]
public struct AsyncLibValueTaskMethodBuilder {
    /// <summary>
    /// This wraps the standard ValueTask builder, so LibValueTask methods get ValueTask's
    /// completion behaviour.
    /// </summary>
    private System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder _methodBuilder;

    /// <summary>
    /// Create must return a builder whose inner builder is already set, because the generated state
    /// machine uses it before any await.
    /// </summary>
    public static AsyncLibValueTaskMethodBuilder Create() => new() {
        _methodBuilder = System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder.Create()
    };

    /// <summary>
    /// Starts the state machine and runs it synchronously until its first await that does not
    /// complete at once.
    /// </summary>
    public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _methodBuilder.Start(ref stateMachine);

    /// <summary>
    /// This is passed to the inner builder, because that builder keeps the boxed state machine.
    /// </summary>
    public void SetStateMachine(IAsyncStateMachine stateMachine) => _methodBuilder.SetStateMachine(stateMachine);

    /// <summary>
    /// Marks the inner ValueTask as completed; it must be called at most once per builder.
    /// </summary>
    public void SetResult() => _methodBuilder.SetResult();

    /// <summary>
    /// An OperationCanceledException here makes the task cancelled rather than faulted, as with
    /// ValueTask.
    /// </summary>
    public void SetException(Exception exception) => _methodBuilder.SetException(exception);

    /// <summary>
    /// This must be read from the same builder copy that the state machine uses, or the wrapped
    /// task will not match the method's result.
    /// </summary>
    public LibValueTask Task => new LibValueTask(_methodBuilder.Task);

    /// <summary>
    /// Registers the state machine to resume when the awaiter completes, keeping the current
    /// execution context.
    /// </summary>
    public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine =>
        _methodBuilder.AwaitOnCompleted(ref awaiter, ref stateMachine);

    /// <summary>
    /// This path does not capture the execution context; only awaiters that implement
    /// ICriticalNotifyCompletion come here.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : ICriticalNotifyCompletion
                                                                                                                where TStateMachine : IAsyncStateMachine =>
        _methodBuilder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
}

[StructLayout(LayoutKind.Auto)]
[DebuggerNonUserCode]
[EditorBrowsable(EditorBrowsableState.Never)]
public struct AsyncLibValueTaskMethodBuilder<T> {
    /// <summary>
    /// This is the generic form of the ValueTask wrapper; every member passes straight through to
    /// AsyncValueTaskMethodBuilder&lt;T&gt;.
    /// </summary>
    private System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder<T> _methodBuilder;

    /// <summary>
    /// Create must return a builder whose inner builder is already set, because the generated state
    /// machine uses it before any await.
    /// </summary>
    public static AsyncLibValueTaskMethodBuilder<T> Create() => new() {
        _methodBuilder = System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder<T>.Create()
    };

    /// <summary>
    /// Starts the state machine and runs it synchronously until its first await that does not
    /// complete at once.
    /// </summary>
    public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _methodBuilder.Start(ref stateMachine);

    public void SetStateMachine(IAsyncStateMachine stateMachine) => _methodBuilder.SetStateMachine(stateMachine);

    /// <summary>
    /// The result is stored in the inner builder; a method that completes synchronously can then
    /// return it without allocating.
    /// </summary>
    public void SetResult(T result) => _methodBuilder.SetResult(result);

    public void SetException(Exception exception) => _methodBuilder.SetException(exception);

    /// <summary>
    /// This must be read from the same builder copy that the state machine uses, or the wrapped
    /// task will not match the method's result.
    /// </summary>
    public LibValueTask<T> Task => new LibValueTask<T>(_methodBuilder.Task);

    public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine =>
        _methodBuilder.AwaitOnCompleted(ref awaiter, ref stateMachine);

    /// <summary>
    /// This path does not capture the execution context; only awaiters that implement
    /// ICriticalNotifyCompletion come here.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : ICriticalNotifyCompletion
                                                                                                                where TStateMachine : IAsyncStateMachine =>
        _methodBuilder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
}
