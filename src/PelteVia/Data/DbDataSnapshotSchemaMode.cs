namespace PelteVia.Data;

/// <summary>
/// How schema bound to data snapshots is initialized.
/// </summary>
public enum DbDataSnapshotSchemaMode
{
    /// <summary>A schema is bound but eagerly generated.</summary>
    Complete,
    /// <summary>Only field names and data types are resolved.</summary>
    Minimal,
    /// <summary>Only ordinal values are resolved.</summary>
    OnlyOrdinal,
}
