namespace PelteVia.Extensions.Logging.Relational.Internals;

using PelteVia.Extensions.Logging.Relational.Options;
using PelteVia.IO;
using PelteVia.Logging;

/// <summary>Represents a logging session.</summary>
/// <param name="Path">Path to the directory containing the log database file.</param>
/// <param name="Name">The session name.</param>
internal readonly record struct RelationalLogSession(PathString Path, string Name)
{
    /// <summary>Initializes a new instance of the <see cref="RelationalLogSession"/> record.</summary>
    /// <param name="options">Options.</param>
    public RelationalLogSession(RelationalLoggerOptions options) : this(options.Path, options.SessionName) { }

    /// <summary>
    /// Defaults to the UTC time the value is created, so two sessions built from the same options
    /// differ in timestamp unless it is set explicitly.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Compares path and name only; the timestamp is ignored, so a session stays valid for options
    /// that point at the same file and session name.
    /// </summary>
    internal bool IsValidFor(RelationalLoggerOptions options)
    {
        return options.Path == this.Path
            && options.SessionName == this.Name;
    }
}
