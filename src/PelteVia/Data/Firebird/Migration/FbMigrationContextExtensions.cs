/*
 * Splits a multi-statement Firebird script with FbScript and creates one command per parsed
 * statement through the migration context.
 */
using PelteVia.Data.Firebird.Migration;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;

namespace PelteVia.Data.Firebird.Migration
  {
  [EditorBrowsable(EditorBrowsableState.Never)]
  public static class FbMigrationContextExtensions
    {
    /// <summary>
    /// An iterator: parsing starts only when enumeration begins, and each new enumeration parses
    /// again and creates fresh commands.
    /// </summary>
    public static IEnumerable<FbCommand> CreateScript(this FbMigration.IFbMigrationContext context, string sql)
      {
      FbScript script = new FbScript(sql);
      script.Parse();
      foreach (FbStatement stmt in script.Results)
        yield return context.CreateCommand(stmt.Text);
      }
    }
  }
