/*
 * Settings for ReportFailureAsync: which exceptions to report, whether to show a dialog, the
 * logged message and prefix, and the logger.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ALVERO.UI.Exceptions;

public record AlveroFailureOptions
{
    public static AlveroFailureOptions Default { get; } = new();

    /// <summary>
    /// By default every exception is reportable.
    /// </summary>
    public Func<Exception, bool> Filter { get; init; } = ex => true;

    public bool Interactive { get; init; } = true;

    public string DefaultMessage { get; init; } = "Operazione fallita";

    public string? Prefix { get; set; }

    public ILogger Logger { get; init; } = NullLogger.Instance;
}
