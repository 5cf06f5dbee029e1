/*
 * Extends the progress window options with a per-key message formatter for batch windows. The
 * formatter receives the severity by reference, so it can rewrite a message and also change its
 * level. If Formatter is left null, the batch window passes messages through unchanged.
 */
using Microsoft.Extensions.Logging;

namespace ALVERO.UI.Elements.Progress.Batch
{
    public record AlveroBatchProgressWindowOptions<TKey>(string Title,
                                                       bool InBackground = false,
                                                       string? InitialStatus = null,
                                                       AlveroUIConstant? Icon = null,
                                                       LogLevel AutoCloseBelow = LogLevel.Warning)
                            : AlveroProgressWindowOptions(Title, InBackground, InitialStatus, Icon, AutoCloseBelow)
    {
        public delegate string MessageFormatter(ref LogLevel severity, TKey controllerKey, string message);

        public MessageFormatter? Formatter { get; init; }
    }
}
