/*
 * Base for Firebird serialization agents that records which tables an agent covers; its export and
 * import steps do no work and finish at once with default results.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Data.Firebird;
using PelteVia.Data.Firebird.Serialization;
using PelteVia.Data.Serialization;

namespace ALVERO.Data.Backup;

public abstract class BaseAlveroBackupAgent : IFbSerializationAgent
{
    public IReadOnlyCollection<string> AffectedTables { get; init; }

    /// <summary>
    /// The params array is stored as the table list as it is, so calling with no arguments gives an
    /// empty collection.
    /// </summary>
    protected BaseAlveroBackupAgent(params string[] affectedTables)
    {
        AffectedTables = affectedTables;
    }

    
    public virtual ValueTask<DbSerializedRecord> ExportAsync(
            FbExportContext context,
            CancellationToken cancellationToken)
    {
        // Completes synchronously with a default record unless a derived agent overrides it.
        return default;
    }

    
    public ValueTask<bool?> ImportAsync(
            FbImportContext context,
            CancellationToken cancellationToken)
    {
        // Completes synchronously with a null result.
        return default;
    }
}
