/*
 * Maps a logging severity onto a dialog icon. Critical and Error share the error icon, and Warning
 * and Information each map to their own icon. Every other level, including None, falls to the
 * default arm and yields no icon.
 */
using ALVERO.UI.Elements.Dialogs.Primitives;
using Microsoft.Extensions.Logging;

namespace ALVERO.UI.Elements.Dialogs;

public static class LogLevelExtensions
{
    public static AlveroDialogIcon ToAlveroDialogIcon(this LogLevel logLevel)
        => logLevel switch {
            LogLevel.Critical    => AlveroDialogIcon.Error,
            LogLevel.Error       => AlveroDialogIcon.Error,
            LogLevel.Warning     => AlveroDialogIcon.Warning,
            LogLevel.Information => AlveroDialogIcon.Information,
            // This also covers LogLevel.Trace and LogLevel.Debug
            _                    => AlveroDialogIcon.None
        };
}
