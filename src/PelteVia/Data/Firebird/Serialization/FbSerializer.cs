/*
 * Exposes static Firebird import and export entry points that forward to a single private
 * DbSerializer instance, and supplies the Firebird scope and context types the base class works
 * with. The private constructor leaves that singleton as the only instance.
 */
using PelteVia.Data.Firebird.Serialization.Internals;
using PelteVia.Data.Serialization;
using PelteVia.Data.Serialization.Internals;
using FirebirdSql.Data.FirebirdClient;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.Data.Firebird.Serialization
{
  /// <summary>
  /// Entry point for data import/export.
  /// </summary>
  public sealed class FbSerializer : DbSerializer
    {
    
    FbSerializer() {}
    private readonly static FbSerializer __instance = new FbSerializer();
    

    public static ValueTask ExportAsync([NotNull] Utf8JsonWriter destination, IFbSerializationOptions options, CancellationToken cancellationToken = default)
      {
      // The cast binds the call to DbSerializer's instance method rather than to these static
      // methods of the same name.
      return ((DbSerializer)__instance).ExportAsync(destination, options, cancellationToken);
      }
    
    public static ValueTask ExportAsync(Stream destination, IFbSerializationOptions options, CancellationToken cancellationToken = default)
      {
      return ((DbSerializer)__instance).ExportAsync(destination, options, cancellationToken);
      }

    public static ValueTask ImportAsync(Stream source, IFbSerializationOptions options, CancellationToken cancellationToken = default)
      {
      return ((DbSerializer)__instance).ImportAsync(source, options, cancellationToken);
      }


    protected override IDbSerializationScope CreateScope(in DbCommandScopeOptions scopeOptions)
      {
      return new FbSerializationScope(scopeOptions);
      }

    protected override DbExportContext CreateExportContext(IDbSerializationScope scope, IDbSerializationOptions options)
      {
      // Expects the scope to be an FbSerializationScope, the type CreateScope returns; any other
      // scope fails the cast.
      return new FbExportContext((FbSerializationScope)scope, options);
      }

    protected override DbImportContext CreateImportContext(IDbSerializationScope scope, IDbSerializationOptions options)
      {
      return new FbImportContext((FbSerializationScope)scope, options);
      }
    }
  }
