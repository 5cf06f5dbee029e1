namespace PelteVia.Logging;

/// <summary> Describes a background logger queue task. </summary>
/// <param name="logTransaction">
/// Contextual information for this log/error event.
/// </param>
public delegate void BackgroundLoggerTask(object? logTransaction = null);
