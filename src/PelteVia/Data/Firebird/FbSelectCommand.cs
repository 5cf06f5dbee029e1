/*
 * Same pairing of a query and its count command as FbSafeSelectCommand, but over plain FbCommand
 * objects.
 */
using FirebirdSql.Data.FirebirdClient;

namespace PelteVia.Data.Firebird
{
	public class FbSelectCommand : DbSelectCommand<FbCommand, FbDataReader>
	{
    public FbSelectCommand(FbCommand command, FbCommand countCommand) : base(command, countCommand)
      { }
    }
  }
