using PelteVia.SeTC.Internals;
using Microsoft.Extensions.Logging;

namespace PelteVia.SeTC.Options;

/// <summary>
/// Read-only pipe settings; Name, loggers, serializer and mappings come from one place, so changing
/// a member affects every consumer of the pipe. Mappings are keyed by convention string.
/// </summary>
public interface ISetcPipeOptions
{
    /// <summary>
    /// ID/name of the pipe
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Root logger instance
    /// </summary>
    ILogger Logger { get; }

    /// <summary>
    /// Scoped logger instance
    /// </summary>
    ILogger InboundLogger { get; }

    /// <summary>
    /// Scoped logger instance
    /// </summary>
    ILogger OutboundLogger { get; }

    /// <summary>
    /// The serializer to be used with this pipe
    /// </summary>
    ISetcSerializer Serializer { get; }

    /// <summary>
    /// A collection of discovered or provided <see cref="SetcMapping"/>s, containing information like <see cref="SetcMapping.IsAsync"/> and <see cref="SetcMapping.MethodInfo"/>.
    /// </summary>
    IReadOnlyDictionary<string, SetcMapping> Mappings { get; }

    /// <summary>
    /// When set to true, all exceptions POSTed to a consumer will have their stacktraces stripped and replaced by a stock exception message
    /// </summary>
    bool PrivateExceptions { get; }
}
