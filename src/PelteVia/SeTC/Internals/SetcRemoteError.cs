/*
 * Holds a serializable snapshot of an exception: its interpolated form, message, text and
 * convention. Serialize returns null for a null exception and passes the logger and level to the
 * interpolation only when a logger is given. It takes the convention from the exception type
 * unless one is passed, which is then validated. The parameterless constructor and init setters
 * serve deserializers.
 */
using PelteVia.RPC.Json;
using Microsoft.Extensions.Logging;
using System;

namespace PelteVia.SeTC.Internals;

public sealed class SetcRemoteError
{
    #region Default constructor
    [Obsolete("Costruttore predefinito riservato ai de/serializzatori, utilizzare .Serialize")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public SetcRemoteError()
    {}

    private SetcRemoteError(JsonInterpolatedException jex, string convention)
    {
        Interpolated = jex;
        Convention = convention;
        Message = jex.Message;
        // Falls back to empty so that AsString, and with it ToString, is never null here.
        AsString = jex.ToString() ?? string.Empty;
    }
    #endregion

    public JsonInterpolatedException? Interpolated { get; init; }

    public string AsString { get; init; } = string.Empty;
    public string? Convention { get; init; }
    public string? Message { get; init; }

    [Obsolete("Deprecato a partire da PelteVia 2.4", true)]
    public SetcRemoteError? Inner { get; init; }

    public override string ToString() => AsString;

    public static SetcRemoteError? Serialize(ILogger? logger, LogLevel logLevel, Exception? ex, string? convention = null)
        => ex is null ? null : new SetcRemoteError(
            logger is null
                ? JsonInterpolatedException.Interpolate(ex)
                : JsonInterpolatedException.Interpolate(logger, logLevel, ex),
            convention is null
                ? SetcConvention.Get(ex.GetType())
                : SetcConvention.Validate(convention));
}
