using PelteVia.Data;
using PelteVia.Data.Firebird.Migration;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Runtime.CompilerServices;

namespace PelteVia.Data.Firebird.Properties
  {
  class ModuleInitializer
    {
    /// <summary>
    /// Runs when the assembly loads, before any FbDataReader snapshot, so column names are matched
    /// case-insensitively by default.
    /// </summary>
    [ModuleInitializer]
    public static void Initialize()
      {
      // Inizializza le opzioni di snapshot di default per reader di tipo FbDataReader (PelteVia.Data.dll)
      DbDataSnapshotOptions.SetDefaultsFor<FbDataReader>(new DbDataSnapshotOptions
        {
        ColumnNameComparer = StringComparer.InvariantCultureIgnoreCase
        });
      }
    }
  }
