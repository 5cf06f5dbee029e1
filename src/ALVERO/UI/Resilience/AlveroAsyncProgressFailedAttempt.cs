/*
 * Pairs a failed retry attempt with the progress controller it happened under. The exception,
 * attempt, retry lock and implicit-retry flag are all read through from the wrapped attempt. The
 * implicit conversions let the value stand in wherever an Exception or the plain failed attempt is
 * expected.
 */
using System;
using ALVERO.Resilience;
using ALVERO.UI.Elements.Progress;

namespace ALVERO.UI.Resilience;

public readonly record struct AlveroAsyncProgressFailedAttempt
{
    private readonly AlveroAsyncRetryFailedAttempt _baseAttempt;

    public AlveroAsyncProgressFailedAttempt(AlveroAsyncRetryFailedAttempt baseAttempt, IAlveroProgressController parentWindow)
    {
        _baseAttempt = baseAttempt;
        ParentWindow = parentWindow;
    }

    public IAlveroProgressController ParentWindow { get; }

    public Exception Exception => _baseAttempt.Exception;

    public AlveroAsyncRetryAttempt Attempt => _baseAttempt.Attempt;

    public AlveroAsyncRetryLock RetryLock => _baseAttempt.RetryLock;

    public bool ShouldRetryImplicitly => _baseAttempt.ShouldRetryImplicitly;
    
    /// <summary>
    /// Returns the wrapped exception, so a failure can be thrown, logged or passed on as an
    /// Exception directly.
    /// </summary>
    public static implicit operator Exception(in AlveroAsyncProgressFailedAttempt failedAttempt)
    {
        return failedAttempt.Exception;
    }

    /// <summary>
    /// Gives back the stored base attempt as it was, dropping the controller.
    /// </summary>
    public static implicit operator AlveroAsyncRetryFailedAttempt(AlveroAsyncProgressFailedAttempt failedAttempt)
    { 
        return failedAttempt._baseAttempt;
    }

}
