namespace ALVERO.UI.Elements.Dialogs.Primitives;

/// <summary>
/// Provides extensions methods for <see cref="AlveroDialogResult"/>.
/// </summary>
public static class AlveroDialogResultExtensions
{
	/// <summary>
	/// Returns a value indicating whether the specified modal result value represents an intent to
	/// continue operations that previously reported a failure condition.
	/// </summary>
	/// <param name="result">A prompt responsive button result.</param>
	public static bool IsRetrying(this AlveroDialogResult result)
		=> result is AlveroDialogResult.Retry or AlveroDialogResult.TryAgain;

	/// <summary>
	/// Returns a value indicating whether the specified modal result value represents an intent to
	/// cancel continuous operations that previously reported a failure condition.
	/// </summary>
	/// <param name="result">A prompt responsive button result.</param>
	public static bool IsCanceling(this AlveroDialogResult result)
		=> result is AlveroDialogResult.Cancel or AlveroDialogResult.Abort;

	/// <summary>
	/// Returns a value indicating whether the specified modal result value represents an intent to
	/// continue without fully mitigating a failure condition previously reported.
	/// </summary>
	/// <param name="result">A prompt responsive button result.</param>
	public static bool IsIgnoring(this AlveroDialogResult result)
		=> result is AlveroDialogResult.Ignore or AlveroDialogResult.Continue;
}
