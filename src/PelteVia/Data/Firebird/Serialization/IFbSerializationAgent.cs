/*
 * Lets agents implement only the Firebird-typed export and import methods; the base interface's
 * members are implemented by default and cast their context to the Firebird type.
 */
using PelteVia.Data.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.Data.Firebird.Serialization;

public interface IFbSerializationAgent : IDbSerializationAgent
  {
  new ValueTask<DbSerializedRecord> ExportAsync([NotNull] FbExportContext context, CancellationToken cancellationToken);
  new ValueTask<bool?> ImportAsync(FbImportContext context, CancellationToken cancellationToken);

  ValueTask<DbSerializedRecord> IDbSerializationAgent.ExportAsync([NotNull] DbExportContext context, CancellationToken cancellationToken)
    {
    // A context that is not an FbExportContext throws InvalidCastException here instead of
    // reaching the agent.
    return ExportAsync((FbExportContext)context, cancellationToken);
    }
  ValueTask<bool?> IDbSerializationAgent.ImportAsync(DbImportContext context, CancellationToken cancellationToken)
    {    
    return ImportAsync((FbImportContext)context, cancellationToken);
    }
  }
