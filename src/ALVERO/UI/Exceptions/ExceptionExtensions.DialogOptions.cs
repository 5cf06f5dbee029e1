using EvoWorkhorse.Abstractions.UI.Exceptions;
using ALVERO.UI.Elements.Dialogs;
using ALVERO.UI.Elements.Dialogs.Primitives;
using Microsoft.Extensions.Logging;

namespace ALVERO.UI.Exceptions;

public static partial class ExceptionExtensions
{
    /// <summary>
    /// Builds the dialog that shows <paramref name="ex"/>. Each setting comes from
    /// <paramref name="overrides"/> first, then from the exception's own data, then from the
    /// defaults. With <paramref name="autoIgnore"/> an exception meant to be ignored silently gives
    /// <see langword="null"/>.
    /// </summary>
    private static AlveroDialogOptions? ToAlveroDialogOptionsCore(this Exception ex, bool autoIgnore, AlveroExceptionData? exData, AlveroExceptionData? overrides)
    {
        var defaults = AlveroExceptionData.Default;
        if (autoIgnore && (overrides?.AutoIgnore ?? exData?.AutoIgnore ?? defaults.AutoIgnore) == true)
            return null;

        var severity = overrides?.Severity ?? exData?.Severity ?? defaults.Severity ?? LogLevel.Error;
        var options = new AlveroDialogOptions
        {
            Title = "ALVERO",
            MainIcon = severity.ToAlveroDialogIcon(),
            MainInstruction = ex.GetDisplayedMessage(),
        };

        if (ex.InnerException is { } inner)
            options.Content = inner.GetDisplayedMessage();

        if (overrides?.AllowRetry ?? exData?.AllowRetry ?? defaults.AllowRetry ?? false)
            options.CommonButtons.Add(AlveroDialogCommonButton.Retry);
        if (overrides?.AllowIgnore ?? exData?.AllowIgnore ?? defaults.AllowIgnore ?? false)
            options.Buttons.Add(new AlveroDialogButton("Ignora", AlveroDialogResult.Ignore));
        if (overrides?.AllowCancel ?? exData?.AllowCancel ?? defaults.AllowCancel ?? true)
            options.CommonButtons.Add(AlveroDialogCommonButton.Cancel);
        if (options.CommonButtons.Count == 0 && options.Buttons.Count == 0)
            options.CommonButtons.Add(AlveroDialogCommonButton.Close);
        options.DefaultButton = options.CommonButtons.Min();

        if (overrides?.AllowDump ?? exData?.AllowDump ?? defaults.AllowDump ?? true)
            options.FooterText = DumpExceptionMarkupSection;

        // The exception's own configuration runs before the caller's, so the caller has the last word.
        exData?.OnConfigureDialog?.Invoke(ex, options);
        overrides?.OnConfigureDialog?.Invoke(ex, options);
        return options;
    }
}
