/*
 * Per-exception settings for severity, auto-ignore, the dialog actions offered and a hook that
 * adjusts the dialog, each left null when not set.
 */
using ALVERO.UI.Elements.Dialogs;
using Microsoft.Extensions.Logging;

namespace ALVERO.UI.Exceptions;

public record AlveroExceptionData
{
    /// <summary>
    /// Shared instance whose properties are all unset.
    /// </summary>
    internal static readonly AlveroExceptionData Default = new();

    public LogLevel? Severity { get; set; }

    public bool? AutoIgnore { get; set; }

    public bool? AllowRetry { get; set; }
    public bool? AllowIgnore { get; set; }
    public bool? AllowCancel { get; set; }
    public bool? AllowDump { get; set; }

    public Action<Exception, AlveroDialogOptions>? OnConfigureDialog { get; set; }
}
