/*
 * Select command built from two safe-wrapped commands: the query itself and the one that counts
 * its rows.
 */
using FirebirdSql.Data.FirebirdClient;

namespace PelteVia.Data.Firebird
{
	public class FbSafeSelectCommand : DbSelectCommand<FbSafeCommand, FbDataReader>
	{
    public FbSafeSelectCommand(FbSafeCommand command, FbSafeCommand countCommand) : base(command, countCommand)
       {}
    }
  }
