/*
 * Delegate shapes for a retry loop: an action and a value-returning function each receive context
 * and attempt, and a handler judges each failed attempt, returning a bool.
 */
namespace ALVERO.Resilience;

using PelteVia.Threading;

public delegate LibValueTask AlveroAsyncRetryAction(AlveroAsyncRetryContext context, AlveroAsyncRetryAttempt attempt);


public delegate LibValueTask<bool> AlveroAsyncRetryExceptionHandler(AlveroAsyncRetryFailedAttempt failure);


public delegate LibValueTask<T> AlveroAsyncRetryFunc<T>(AlveroAsyncRetryContext context, AlveroAsyncRetryAttempt attempt);
