#nullable enable

using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Threading.Internals;
using JetBrains.Annotations;

namespace PelteVia.Threading;

/// <summary>
/// Uno o più metodi statici di supporto.
/// </summary>
#pragma warning disable CA1724
#pragma warning disable MA0048
#pragma warning disable MEN003
[PublicAPI]
[AsyncMethodBuilder(typeof(AsyncLibValueTaskMethodBuilder))]
public readonly struct LibValueTask
{
	/// <summary>
	/// Il <see cref="ValueTask"/> wrappato.
	/// </summary>
	public readonly ValueTask ValueTask;

	/// <summary>
	/// Un <see cref="LibValueTask"/> che ha come risultato un <see cref="ValueTask.ValueTask"/> completato.
	/// </summary>
	public static LibValueTask CompletedValueTask { get; }

	/// <summary>
	/// Inizializza una nuova istanza della struct <see cref="LibValueTask"/>.
	/// </summary>
	/// <param name="valueTask">Il <see cref="ValueTask"/>.</param>
	[DebuggerStepThrough]
	public LibValueTask(ValueTask valueTask)
	{
		ValueTask = valueTask;
	}

	/// <summary>
	/// Inizializza una nuova istanza della struct <see cref="LibValueTask"/>.
	/// </summary>
	/// <param name="task">Il <see cref="Task"/>.</param>
	public LibValueTask(Task task) : this(new ValueTask(task)) { }

	/// <summary>
	/// ConfigureAwait(false) is applied on every await, so continuations run on the thread that
	/// completed the task.
	/// </summary>
	public ConfiguredValueTaskAwaitable.ConfiguredValueTaskAwaiter GetAwaiter() => ValueTask.ConfigureAwait(false).GetAwaiter();

	public ConfiguredValueTaskAwaitable ConfigureAwait(bool continueOnCapturedContext) => ValueTask.ConfigureAwait(continueOnCapturedContext);

	/// <summary>
	/// Exceptions thrown synchronously by the action become a faulted value task instead of
	/// escaping to the caller.
	/// </summary>
	public static LibValueTask Wrap(Action action)
	{
		try
		{
			action();
			return CompletedValueTask;
		}
		catch (Exception exc)
		{
			// Any exception is caught, cancellation included, so an OperationCanceledException
			// comes back as a faulted task here, not through FromCanceled.
			return FromException(exc);
		}
	}

	public static LibValueTask<T> Wrap<T>(Func<T> function)
	{
		try
		{
			return FromResult(function());
		}
		catch (Exception exc)
		{
			return FromException<T>(exc);
		}
	}

	public static LibValueTask<T> FromResult<T>(T result)
	{
		// A ValueTask built from a result is already complete and allocates no Task.
		return new LibValueTask<T>(new ValueTask<T>(result));
	}

	/// <summary>
	/// Faulted and canceled results are produced through ValueTaskCompletionSource.
	/// </summary>
	public static LibValueTask FromException(Exception exception)
	{
		return new LibValueTask(ValueTaskCompletionSource.FromException(exception));
	}

	public static LibValueTask<T> FromException<T>(Exception exception)
	{
		return new LibValueTask<T>(ValueTaskCompletionSource.FromException<T>(exception));
	}

	public static LibValueTask FromCanceled()
	{
		return new LibValueTask(ValueTaskCompletionSource.FromCanceled());
	}

	public static LibValueTask FromCanceled(CancellationToken cancellationToken)
	{
		return new LibValueTask(ValueTaskCompletionSource.FromCanceled(cancellationToken));
	}

	public static LibValueTask FromCanceled(OperationCanceledException canceledException)
	{
		return new LibValueTask(ValueTaskCompletionSource.FromCanceled(canceledException));
	}

	public static LibValueTask<T> FromCanceled<T>()
	{
		return new LibValueTask<T>(ValueTaskCompletionSource.FromCanceled<T>());
	}

	public static LibValueTask<T> FromCanceled<T>(CancellationToken cancellationToken)
	{
		return new LibValueTask<T>(ValueTaskCompletionSource.FromCanceled<T>(cancellationToken));
	}

	/// <summary>
	/// Wraps the task without the null check LibTask applies.
	/// </summary>
	public static implicit operator LibValueTask(Task task)
	{
		return new LibValueTask(new ValueTask(task));
	}

	public static implicit operator LibValueTask(ValueTask valueTask)
	{
		return new LibValueTask(valueTask);
	}

	public static implicit operator ValueTask(LibValueTask libValueTask)
	{
		return libValueTask.ValueTask;
	}
}

[PublicAPI]
[AsyncMethodBuilder(typeof(AsyncLibValueTaskMethodBuilder<>))]
public readonly struct LibValueTask<T>
{
	/// <summary>
	/// Il <see cref="ValueTask"/> wrappato.
	/// </summary>
	public readonly ValueTask<T> ValueTask;

	/// <summary>
	/// Inizializza una nuova istanza della struct <see cref="LibValueTask{T}"/>.
	/// </summary>
	/// <param name="valueTask">Il <see cref="ValueTask"/>.</param>
	[DebuggerStepThrough]
	public LibValueTask(ValueTask<T> valueTask)
	{
		ValueTask = valueTask;
	}

	/// <summary>
	/// Inizializza una nuova istanza della struct <see cref="LibValueTask{T}"/>.
	/// </summary>
	/// <param name="result">Il risultato T.</param>
	public LibValueTask(T result)
	{
		ValueTask = new ValueTask<T>(result);
	}

	/// <summary>
	/// Inizializza una nuova istanza della struct <see cref="LibValueTask{T}"/>.
	/// </summary>
	/// <param name="task">Il <see cref="Task{TResult}"/>.</param>
	public LibValueTask(Task<T> task) : this(new ValueTask<T>(task)) { }

	/// <summary>
	/// Same context-skipping await as the non-generic LibValueTask.
	/// </summary>
	public ConfiguredValueTaskAwaitable<T>.ConfiguredValueTaskAwaiter GetAwaiter() => ValueTask.ConfigureAwait(false).GetAwaiter();

	public ConfiguredValueTaskAwaitable<T> ConfigureAwait(bool continueOnCapturedContext) => ValueTask.ConfigureAwait(continueOnCapturedContext);

	public static implicit operator LibValueTask<T>(T result)
	{
		return new LibValueTask<T>(new ValueTask<T>(result));
	}

	public static implicit operator LibValueTask<T>(Task<T> task)
	{
		return new LibValueTask<T>(new ValueTask<T>(task));
	}

	public static implicit operator LibValueTask<T>(ValueTask<T> valueTask)
	{
		return new LibValueTask<T>(valueTask);
	}

	public static implicit operator ValueTask<T>(LibValueTask<T> libValueTask)
	{
		return libValueTask.ValueTask;
	}

	public static implicit operator LibValueTask(LibValueTask<T> libTask)
	{
		// AsValueTask discards the result but keeps completion and failure, so awaiting the
		// non-generic form still rethrows.
		return new LibValueTask(libTask.ValueTask.AsValueTask());
	}

	public static implicit operator ValueTask(LibValueTask<T> libTask)
	{
		return libTask.ValueTask.AsValueTask();
	}
}
#pragma warning restore MEN003
#pragma warning restore MA0048
#pragma warning restore CA1724
