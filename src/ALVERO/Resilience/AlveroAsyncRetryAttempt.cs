/*
 * Pairs an attempt number with the lock retry counter read when the attempt began. Equality,
 * hashing, text and conversion to uint use only the number.
 */
using System;

namespace ALVERO.Resilience;

public readonly struct AlveroAsyncRetryAttempt
{
	private readonly uint attemptNumber;

	/// <summary>
	/// The lock's counter as read before the attempt ran, or -1 when there is no lock. Comparing it
	/// with the lock's current count shows whether another caller refreshed in the meantime.
	/// </summary>
	internal readonly int RetryCounterSnapshot;

	public uint AttemptNumber => this.attemptNumber;

	internal AlveroAsyncRetryAttempt(uint attemptNumber, int retryCounterSnapshot)
	{
		this.attemptNumber = attemptNumber;
		RetryCounterSnapshot = retryCounterSnapshot;
	}

	public override string ToString()
	{
		return this.AttemptNumber.ToString();
	}

	public override int GetHashCode() => this.AttemptNumber.GetHashCode();

	public override bool Equals(object? obj)
	{
		if (obj is AlveroAsyncRetryAttempt attemptRec)
			return this.AttemptNumber == attemptRec.AttemptNumber;

		return this.AttemptNumber == obj as uint?;
	}

	public static implicit operator uint(AlveroAsyncRetryAttempt attemptRec)
	{
		return attemptRec.AttemptNumber;
	}

	public static bool operator ==(AlveroAsyncRetryAttempt left, AlveroAsyncRetryAttempt right) => left.Equals(right);

	public static bool operator !=(AlveroAsyncRetryAttempt left, AlveroAsyncRetryAttempt right) => !(left == right);
}
