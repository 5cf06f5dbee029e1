#nullable enable

using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PelteVia.Threading.Internals;
using JetBrains.Annotations;

namespace PelteVia.Threading;

#pragma warning disable CA1724
#pragma warning disable MA0048
#pragma warning disable MEN003
/// <summary>
/// Async methods returning LibTask are built by AsyncLibTaskMethodBuilder, and awaiting one never
/// resumes on the captured context.
/// </summary>
[PublicAPI]
[AsyncMethodBuilder(typeof(AsyncLibTaskMethodBuilder))]
public readonly struct LibTask
{
	/// <summary>
	/// Il <see cref="Task"/> wrappato.
	/// </summary>
	public readonly Task Task;

	/// <summary>
	/// Inizializza una nuova istanza della struct <see cref="LibTask"/>.
	/// </summary>
	/// <param name="task">Il task.</param>
	[DebuggerStepThrough]
	public LibTask(Task task)
	{
		// A null task is refused here, so the Task field of a constructed LibTask is non-null; a
		// default LibTask still holds null.
		Task = task.GetNotNull(nameof(task));
	}

	[DebuggerNonUserCode]
	public ConfiguredTaskAwaitable.ConfiguredTaskAwaiter GetAwaiter() => Task.ConfigureAwait(false).GetAwaiter();

	/// <summary>
	/// Every implicit conversion from Task passes through the null check in the constructor.
	/// </summary>
	public static implicit operator LibTask(Task task)
	{
		return new LibTask(task);
	}

	public static implicit operator Task(LibTask awaitable)
	{
		return awaitable.Task;
	}
}

[PublicAPI]
[AsyncMethodBuilder(typeof(AsyncLibTaskMethodBuilder<>))]
public readonly struct LibTask<T>
{
	/// <summary>
	/// Il <see cref="Task"/> wrappato.
	/// </summary>
	public readonly Task<T> Task;

	/// <summary>
	/// Inizializza una nuova istanza della struct <see cref="LibTask{T}"/>.
	/// </summary>
	/// <param name="task">Il task.</param>
	[DebuggerStepThrough]
	public LibTask(Task<T> task)
	{
		Task = task.GetNotNull(nameof(task));
	}

	public ConfiguredTaskAwaitable<T>.ConfiguredTaskAwaiter GetAwaiter() => Task.ConfigureAwait(false).GetAwaiter();

	public static implicit operator LibTask<T>(Task<T> task)
	{
		return new LibTask<T>(task);
	}

	public static implicit operator Task<T>(LibTask<T> libTask)
	{
		return libTask.Task;
	}

	/// <summary>
	/// Drops the result type but keeps the same underlying task, so awaiting either wrapper
	/// observes one completion.
	/// </summary>
	public static implicit operator LibTask(LibTask<T> libTask)
	{
		return new LibTask(libTask.Task);
	}

	public static implicit operator Task(LibTask<T> libTask)
	{
		return libTask.Task;
	}
}
#pragma warning restore MEN003
#pragma warning restore MA0048
#pragma warning restore CA1724
