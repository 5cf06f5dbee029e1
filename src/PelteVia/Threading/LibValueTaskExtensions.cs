/*
 * Extension methods for LibValueTask and LibValueTask<T>. WhenComplete awaits the inner
 * ValueTask's WhenComplete and wraps the value again, so the caller can await it once more as
 * LibValueTask. AsTask converts through ValueTask.AsTask into LibTask.
 */
#nullable enable

using System;
using System.Threading.Tasks;
using PelteVia.Threading.Internals;
using JetBrains.Annotations;

namespace PelteVia.Threading;

/// <summary>
/// Estensioni per <see cref="LibValueTask"/> e <see cref="LibValueTask{T}"/>.
/// </summary>
[PublicAPI]
[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
public static class LibValueTaskExtensions
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S3928:Parameter names used into ArgumentException constructors should match an existing one")]
	public static async LibValueTask<LibValueTask> WhenComplete(this LibValueTask valueTask)
	{
		// The outer task finishes when the inner WhenComplete does, and its result is that inner
		// value wrapped back into LibValueTask.
		return new LibValueTask(await valueTask.ValueTask.WhenComplete().ConfigureAwait(false));
	}

	public static async LibValueTask<LibValueTask<T>> WhenComplete<T>(this LibValueTask<T> valueTask)
	{
		var valueTaskResult = await valueTask.ValueTask.WhenComplete().ConfigureAwait(false);
		return new LibValueTask<T>(valueTaskResult);
	}

	public static LibTask AsTask(this LibValueTask valueTask)
	{
		// AsTask consumes the ValueTask, so the original LibValueTask must not be awaited again
		// afterwards.
		return (LibTask)valueTask.ValueTask.AsTask();
	}

	public static LibTask<T> AsTask<T>(this LibValueTask<T> valueTask)
	{
		return (LibTask<T>)valueTask.ValueTask.AsTask();
	}
}
