/*
 * Writes log entries as plain uncolored text to the debug output, only in debug builds, and offers
 * no scopes.
 */
using Microsoft.Extensions.Logging;

using PelteVia.Reusability.Specialized;
using PelteVia.Runtime;

namespace PelteVia.Logging.Internals;

#pragma warning disable CS8602, CS8604, IDE0021

internal class ZalreviaDebugLogger : ILogger
{
    public string CategoryName { get; }
    private static readonly object __lock = new();

    internal ZalreviaDebugLogger(string categoryName) => CategoryName = categoryName;

    public void Log<TState>(
        LogLevel                            logLevel,
        EventId                             eventId,
        TState                              state,
        Exception?                          exception,
        Func<TState, Exception?, string>?   formatter)
    {
        // Returns early for LogLevel.None or when XdkRuntime reports a non-debug build.
        if (!IsEnabled(logLevel)) return;

        var styles = ZalreviaConsoleStyles.ByLevel(logLevel);

        string content;
        using (var stringWriter = ReusableStringWriter.Rent())
        {
            var builder = stringWriter.StringBuilder;

            // For a warning in category Net this builds "[W] [Net] " before the message, using the
            // level's plain prefix string.
            builder.Append(styles.PrefixString).Append(' ');
            builder.Append(ZalreviaConsoleStyles.CategoryPrefixString);
            builder.Append(CategoryName);
            builder.Append(ZalreviaConsoleStyles.CategorySuffixString);
            builder.Append(' ');

            // The formatter is given a null exception; any exception is instead appended after a
            // line break.
            var message = formatter(state, null);

            builder.Append(message);

            if (exception is not null)
            {
                builder.AppendLine();
                builder.Append(exception);
            }

            // The text is copied out before the rented writer is disposed at the end of the using
            // block.
            content = builder.ToString();
        }

        // The static lock is shared by all instances, so lines from different categories do not
        // interleave.
        lock (__lock)
            System.Diagnostics.Debug.WriteLine(content);
    }

    public bool IsEnabled(LogLevel logLevel)
        => logLevel != LogLevel.None && XdkRuntime.IsDebugBuild;

    public IDisposable? BeginScope<TState>(TState state) => null;
}

#pragma warning restore CS8602, CS8604, IDE0021
