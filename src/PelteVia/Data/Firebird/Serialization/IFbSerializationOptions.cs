using PelteVia.Data.Serialization;
using FirebirdSql.Data.FirebirdClient;

namespace PelteVia.Data.Firebird.Serialization;

/// <summary>
/// Options of an import or export of a Firebird database, through Firebird agents.
/// </summary>
public interface IFbSerializationOptions : IDbSerializationOptions<FbConnection, IFbSerializationAgent>
  {
  }
