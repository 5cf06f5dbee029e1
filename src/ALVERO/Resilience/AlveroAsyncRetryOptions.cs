namespace ALVERO.Resilience;

/// <summary>
/// Configuration options for <see cref="AlveroAsyncRetryContext"/>.
/// Controls maximum attempt count and optional application-level retry gating.
///
/// Think of this as the classroom rules sheet handed to the test administrator:
/// how many times we may retry and whether there is a hall monitor enforcing order.
/// </summary>
public record struct AlveroAsyncRetryOptions
{
	/// <summary>
	/// Gets or sets the maximum number of execution attempts allowed.
	/// </summary>
	public required uint? MaxAttempts { get; set; }

	/// <summary>
	/// Gets or sets an optional application-level retry lock used to serialize
	/// exactly one retroactive attempt path at a time.
	/// </summary>
	/// <remarks>
	/// Default behavior is 1-at-a-time serialization. Multiple callers may proceed only
	/// if the caller explicitly opts into parallelism by using separate scopes or
	/// otherwise coordinating a different execution model.
	/// </remarks>
	public required AlveroAsyncRetryLock? RetryLock { get; set; }
}
