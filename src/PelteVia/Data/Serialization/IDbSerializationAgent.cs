namespace PelteVia.Data.Serialization;

/// <summary>
/// Pluggable exporter and importer for table data. Agents are consulted in the order listed in the
/// serialization options, earlier ones first.
/// </summary>
public interface IDbSerializationAgent
{
    /// <summary>
    /// Writes to the provided destination the contents of the dataset table looked up using row identifier.
    /// </summary>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> has requested cancellation.</exception>
    /// <exception cref="Exception">Generic exceptions may be raised by underlying components.</exception>
    /// <returns>Either <see langword="true"/> if database contents are held in a record ready to be serialized or <see langword="false"/> if not handled.</returns>
    ValueTask<DbSerializedRecord> ExportAsync(DbExportContext context, CancellationToken cancellationToken);

    /// <summary>
    /// Reads from provided source, if it contains the current row identifier, contents to be injected in the dataset table.
    /// </summary>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> has requested cancellation.</exception>
    /// <exception cref="ArgumentException">Some arguments carry insensible values.</exception>
    /// <exception cref="ArgumentNullException">Some arguments are <see langword="null"/> when not allowed.</exception>
    /// <exception cref="Exception">Generic exceptions may be raised by underlying components.</exception>
    /// <returns>Either <see langword="true"/> if database contents have been read from provided record, <see langword="false"/> if not handled or <see langword="null"/> if not able to.</returns>
    ValueTask<bool?> ImportAsync(DbImportContext context, CancellationToken cancellationToken);
}
