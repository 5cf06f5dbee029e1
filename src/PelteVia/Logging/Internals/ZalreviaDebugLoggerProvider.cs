/*
 * Hands each requested category a new ZalreviaDebugLogger; Dispose does nothing, and StartedAt
 * records when the provider was created.
 */
using Microsoft.Extensions.Logging;

namespace PelteVia.Logging.Internals;

#pragma warning disable CS8602, CS8604, IDE0021

public class ZalreviaDebugLoggerProvider : ILoggerProvider
{
    internal DateTimeOffset StartedAt { get; } = DateTimeOffset.Now;

    public void Dispose() {}

    public ILogger CreateLogger(string categoryName) => new ZalreviaDebugLogger(categoryName);
}

#pragma warning restore CS8602, CS8604, IDE0021
