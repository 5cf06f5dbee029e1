namespace PelteVia.Data.Migration;

/// <summary>
/// A migration definition, describing a way to go from a version to another.
/// </summary>
public interface IDbMigrationDefinition
{
    /// <summary>
    /// Initial version where this migration applies or <see langword="null"/> if it is the first and initial migration.
    /// </summary>
    int? InitialVersion { get; }

    /// <summary>
    /// Version where this migration applies.
    /// </summary>
    int FinalVersion { get; }

    /// <summary>
    /// Source of the definition whether it is a migration or a result.
    /// </summary>
    string? Actor { get; }
}
