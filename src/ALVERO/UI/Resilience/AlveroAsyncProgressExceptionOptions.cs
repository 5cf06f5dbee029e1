/*
 * Builds an exception handler for asynchronous progress work from a set of init-only options. The
 * handler takes a failed attempt and first offers it to optional hooks. Exceptions that map to no
 * dialog can be ignored without prompting. Otherwise, while holding the attempt's retry lock, the
 * handler either retries automatically or asks the user through a dialog on the parent window. The
 * resulting choice then passes through the retry, cancel or ignore hooks and may be logged to that
 * window. For each hook, the async form is used when set, otherwise the sync form.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using EvoWorkhorse.Abstractions.UI.Exceptions;
using PelteVia.Threading;
using ALVERO.Resilience;
using ALVERO.UI.Elements.Dialogs;
using ALVERO.UI.Elements.Dialogs.Primitives;
using ALVERO.UI.Elements.Progress;
using ALVERO.UI.Exceptions;
using Microsoft.Extensions.Logging;

namespace ALVERO.UI.Resilience;

public sealed record AlveroAsyncProgressExceptionOptions
{
    /// <summary>
    /// Used whenever DialogOverrides is null, so the default dialog offers a retry.
    /// </summary>
    private static readonly AlveroExceptionData DefaultDialogOverrides = new()
    {
        AllowRetry = true
    };
    
    public bool AllowImplicitRetry { get; init; } = true;
    
    public bool AllowImplicitIgnore { get; init; } = true;
    
    /// <summary>
    /// When null, the handler falls back to the parent window's UserCancellation token.
    /// </summary>
    public CancellationToken? CancellationToken { get; init; }
    
    public AlveroExceptionData? DialogOverrides { get; init; }
    
    public MessageFormatterDelegate? MessageFormatter { get; init; }
    
    /// <summary>
    /// LogAttempt drops any level below Information or at None, so setting Debug or Trace turns
    /// that log entry off.
    /// </summary>
    public LogLevel AutoIgnoreSeverity { get; init; } = LogLevel.Information;
    
    public LogLevel IgnoreSeverity { get; init; } = LogLevel.Warning;
    
    public LogLevel CancelSeverity { get; init; } = LogLevel.Error;
    
    public Action<AlveroDialogOptions>? OnDialogOptionsCreated { get; init; }
    
    public AsyncPartialHandler? OnExceptionAsync { get; init; }
    
    public PartialHandler? OnException { get; init; }
    
    public AsyncPartialHandler? OnExceptionDialogAsync { get; init; }
    
    public PartialHandler? OnExceptionDialog { get; init; }
    
    public AsyncPartialHandler? OnAutoIgnoredAsync { get; init; }
    
    public PartialHandler? OnAutoIgnored { get; init; }
    
    public AsyncPartialHandler? OnAutoRetryAsync { get; init; }
    
    public PartialHandler? OnAutoRetry { get; init; }
    
    public AsyncPartialHandler? OnCancelAsync { get; init; }
    
    public PartialHandler? OnCancel { get; init; }
    
    public AsyncPartialHandler? OnIgnoreAsync { get; init; }
    
    public PartialHandler? OnIgnore { get; init; }
    
    public AsyncPartialHandler? OnRetryAsync { get; init; }
    
    public PartialHandler? OnRetry { get; init; }
    
    public AlveroAsyncProgressExceptionHandler ToExceptionHandler()
    {
        return new AlveroAsyncProgressExceptionHandler(async failure => {
            var cancellationToken = CancellationToken ?? failure.ParentWindow.UserCancellation;

            // A non-null result from the first hook ends handling before any other step runs.
            if (await GetPartialResultAsync(OnExceptionAsync, OnException) is { } result)
                return result;

            // A null from the dialog-options conversion means the exception needs no dialog, so
            // with implicit ignore enabled it is ignored without prompting.
            if (AllowImplicitIgnore &&
                failure.Exception.ToAlveroDialogOptions(DialogOverrides ?? DefaultDialogOverrides) == null)
            {
                // When an auto-ignore hook is set, its result is returned, or Ignore if it returns
                // null, and logging is skipped; only with no hook does logging happen.
                if (await GetPartialResultAsync(OnAutoIgnoredAsync, OnAutoIgnored, AlveroDialogResult.Ignore)
                    is { } ignoredResult)
                    return ignoredResult;

                LogAttempt(AutoIgnoreSeverity, AlveroDialogResult.Ignore);
                return AlveroDialogResult.Ignore;
            }

            AlveroDialogResult dialogResult;
            // The auto-retry decision and the dialog both run while the retry lock for this
            // attempt is held; the lock is released before the result hooks run.
            using (var retryLock = await failure.RetryLock.LockAsync(failure.Attempt, cancellationToken))
            {
                // No default is passed here, so a hook returning null, or no hook at all, falls
                // through the ?? to Retry.
                if (retryLock.ShouldRetry && AllowImplicitRetry)
                    return await GetPartialResultAsync(OnAutoRetryAsync, OnAutoRetry)
                        ?? AlveroDialogResult.Retry;

                // A non-null result from the dialog hook is used instead of showing a dialog.
                if (await GetPartialResultAsync(OnExceptionDialogAsync, OnExceptionDialog)
                    is { } overriddenResult)
                {
                    dialogResult = overriddenResult;
                }
                else
                {
                    var options = failure.Exception.ToAlveroDialogOptions(out var hasCloseButton,
                        DialogOverrides ?? DefaultDialogOverrides);
                    // Lets callers adjust the built options just before the dialog is shown.
                    OnDialogOptionsCreated?.Invoke(options);
                    var dialogState
                        = await failure.ParentWindow.ShowDialogAsync(options, cancellationToken);
                    dialogResult = dialogState.Result;
                }
            }

            if (dialogResult.IsRetrying())
            {
                if (await GetPartialResultAsync(OnRetryAsync, OnRetry, AlveroDialogResult.Retry)
                    is { } retryResult)
                    return retryResult;

                // The retry count is raised only when no retry hook is set; a hook that returns
                // null yields Retry without raising it.
                failure.RetryLock?.IncrementRetries();
                return dialogResult;
            }

            if (dialogResult.IsCanceling())
            {
                if (await GetPartialResultAsync(OnCancelAsync, OnCancel, AlveroDialogResult.Cancel)
                    is { } cancelResult)
                    return cancelResult;

                LogAttempt(CancelSeverity, dialogResult);
                return dialogResult;
            }

            // Any result that is neither retrying nor canceling is handled as an ignore.
            if (await GetPartialResultAsync(OnIgnoreAsync, OnIgnore, AlveroDialogResult.Ignore)
                is { } ignoreResult)
                return ignoreResult;

            LogAttempt(IgnoreSeverity, dialogResult);
            return dialogResult;

            // With no handler set this returns null so the caller continues. A set handler's null
            // result becomes defaultWithPartial. For example, if OnCancel returns null, Cancel is
            // returned and no log entry is written.
            async LibValueTask<AlveroDialogResult?> GetPartialResultAsync(
                AsyncPartialHandler? asyncPartial, PartialHandler? syncPartial,
                AlveroDialogResult? defaultWithPartial = null)
            {
                if (asyncPartial != null)
                    return await asyncPartial(failure, this) is { } result
                        ? result
                        : defaultWithPartial;

                if (syncPartial != null)
                    return syncPartial(failure, this) is { } result
                        ? result
                        : defaultWithPartial;

                return default;
            }

            void LogAttempt(LogLevel severity, AlveroDialogResult dr)
            {
                if (severity is < LogLevel.Information or >= LogLevel.None)
                    return;

                // Uses the exception's displayed message when no formatter is set or it returns
                // null; null or empty messages are never appended.
                var message = MessageFormatter?.Invoke(in failure, this, dr)
                    ?? failure.Exception.GetDisplayedMessage();

                if (message is { Length: > 0 })
                    failure.ParentWindow.AppendMessage(severity, message);
            }
        });
    }

    /// <summary>
    /// Shared instance with every default: implicit retry and ignore on, and no hooks set.
    /// </summary>
    public static AlveroAsyncProgressExceptionOptions Default { get; } = new();
    
    /// <summary>
    /// Each conversion builds a new handler through ToExceptionHandler.
    /// </summary>
    public static implicit operator AlveroAsyncProgressExceptionHandler(
        AlveroAsyncProgressExceptionOptions options)
    {
        return options.ToExceptionHandler();
    }

    #region Partial handler delegates

    /// <summary>
    /// A null return lets the flow continue at the first hook, or takes that stage's default result
    /// elsewhere.
    /// </summary>
    public delegate AlveroDialogResult? PartialHandler(
        in AlveroAsyncProgressFailedAttempt attempt, AlveroAsyncProgressExceptionOptions options);
    
    public delegate LibValueTask<AlveroDialogResult?> AsyncPartialHandler(
        AlveroAsyncProgressFailedAttempt failure, AlveroAsyncProgressExceptionOptions options);
    
    public delegate string? MessageFormatterDelegate(in AlveroAsyncProgressFailedAttempt failure,
        AlveroAsyncProgressExceptionOptions options, AlveroDialogResult dialogResult);
    
    #endregion
}
