/*
 * Helpers for progress controllers: one sets a status only when the controller is also a progress
 * window, and one reports a failure. ReportFailureAsync drops the user's own cancellation and
 * anything the options filter rejects. For an AggregateException it flattens the nesting and keeps
 * only the reportable inner exceptions. It then logs the result once, appends one error line per
 * remaining exception to the controller and, when interactive, shows a dialog.
 */
using ALVERO.UI.Exceptions;
using EvoWorkhorse.Abstractions.UI.Exceptions;
using PelteVia.Exceptions;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace ALVERO.UI.Elements.Progress;

public static class AlveroProgressControllerExtensions
{
    public static bool TrySetStatus(this IAlveroProgressController progressController, string value)
    {
        // Controllers that are not progress windows have no Status to set, so false tells the
        // caller that nothing changed.
        if (progressController is not IAlveroProgressWindow progressWindow)
        {
            return false;
        }

        progressWindow.Status = value;
        return true;
    }

    public static async ValueTask<bool> ReportFailureAsync(this IAlveroProgressController progressController, Exception ex, AlveroFailureOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= AlveroFailureOptions.Default;

        bool isReportable(Exception exception)
        {
            // A cancellation raised through the controller's own user-cancellation token is
            // expected rather than a failure, so it is never reported; other cancellations still
            // go to the filter.
            if (exception is OperationCanceledException ocex && ocex.CancellationToken == progressController.UserCancellation)
            {
                return false;
            }

            return options.Filter(exception);
        }

        if (!isReportable(ex))
        {
            return false;
        }

        if (ex is AggregateException aex)
        {
            // The outer aggregate has already passed isReportable, and flattening lets each inner
            // exception be filtered on its own.
            ex = aex.Flatten().InnerExceptions.Where(isReportable).ToAggregateOrSimplified(options.DefaultMessage);
        }

        Exception? filteredException = ex;

        // When the rebuilt exception is null, nothing is logged or shown and false is returned.
        if (filteredException is null)
        {
            return false;
        }

        [return: NotNullIfNotNull(nameof(message))]
        string? prefix(string? message) => options.Prefix is not { Length: > 0 } prefix ? message : $"[{prefix}] {message}";

        // The log gets a single entry under the default message carrying the whole exception,
        // while the controller gets one line per inner exception.
        options.Logger.LogError(filteredException, prefix(options.DefaultMessage));

        if (filteredException is AggregateException aexOrExplodedAgg)
        {
            foreach (var exception in aexOrExplodedAgg.InnerExceptions)
            {
                progressController.AppendMessage(LogLevel.Error, prefix(exception.GetDisplayedMessage()));
            }
        }
        else
        {
            progressController.AppendMessage(LogLevel.Error, prefix(filteredException.GetDisplayedMessage()));
        }

        if (options.Interactive)
        {
            // This overload asks for options with autoIgnore true, so a null result shows no
            // dialog, yet the method still returns true.
            if (filteredException.ToAlveroDialogOptions() is { } dialogOptions)
            {
                await progressController.ShowDialogAsync(dialogOptions, cancellationToken);
            }
        }

        return true;
    }
}
