using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;

namespace PelteVia.Exceptions;

/// <summary>
/// Extension methods for <see cref="Exception"/>.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class ExceptionExtensions
{
    /// <summary>
    /// Rethrows the specified exception without changing its stack trace.
    /// </summary>
    /// <param name="ex">The exception to throw.</param>
    [DoesNotReturn]
    [StackTraceHidden]
    public static void Rethrow(this Exception ex)
    {
        // An exception that has never been thrown has a null or empty stack trace.
        var st = ex.StackTrace;
        // Keeps the original trace and appends the current throw point to it.
        if (st is { Length: > 0 }) ExceptionDispatchInfo.Throw(ex);//Thrown preserving the exception original stack trace.
        // Reached only for exceptions that were never thrown, which start their trace here.
        throw ex;
    }
}
