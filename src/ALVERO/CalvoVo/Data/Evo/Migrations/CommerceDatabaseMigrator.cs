/*
 * Base for commerce migrators that passes "E2C_" plus the given suffix to its base, so suffix "X"
 * gives "E2C_X". The logger is optional.
 */
using EvoWorkhorse.Abstractions.Data.Migrations;
using PelteVia.Data.Firebird;
using PelteVia.Data.Firebird.Migration;
using ALVERO.CalvoVo.Data.Evo.Migrations;
using Microsoft.Extensions.Logging;

namespace ALVERO.CalvoVo.Data.Evo.Migrations
{
    public abstract class CommerceDatabaseMigrator : EvoDatabaseMigrator
    {
        protected CommerceDatabaseMigrator(string tableSuffix, ILogger? log = null) : base("E2C_" + tableSuffix, log) { }
    }
}
