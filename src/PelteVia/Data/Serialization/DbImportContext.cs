using PelteVia.Data.Serialization.Internals;

namespace PelteVia.Data.Serialization;

/// <summary>
/// Pairs a scope and its options with the record currently being imported, so import handlers can
/// act on that record.
/// </summary>
public record DbImportContext(IDbSerializationScope Scope, IDbSerializationOptions Options)
    : BaseDbSerializationContext(Scope, Options)
{
    /// <summary>
    /// The scope assigns this before handing out the context; reading it earlier yields null
    /// despite the non-nullable type.
    /// </summary>
    public DbSerializedRecord Record { get; protected internal set; } = null!;

    /// <summary> Importa il record <see cref="Record"/> nel database </summary>
    public ValueTask<bool> ImportAsync(
        Func<DbImportationSqlArgs, string>? sqlGenerator,
        CancellationToken cancellationToken = default)
        => Scope.ImportAsync(Record, sqlGenerator, cancellationToken);

    /// <summary> Importa il record <see cref="Record"/> nel database </summary>
    public ValueTask<bool> ImportAsync(CancellationToken cancellationToken = default)
        => ImportAsync(null, cancellationToken);
}
