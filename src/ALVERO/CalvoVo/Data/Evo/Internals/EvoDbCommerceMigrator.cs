/*
 * Builds a migrator that passes "E2C" and an optional logger to its base, then adds the
 * EvoDbCommerce_Init migration in its constructor.
 */
using EvoWorkhorse.Abstractions.Data.Migrations;
using ALVERO.CalvoVo.Data.Evo.Internals.Migrations;
using Microsoft.Extensions.Logging;

namespace ALVERO.CalvoVo.Data.Evo.Internals
{
    #region EvoDbMigrator

    internal class EvoDbCommerceMigrator : EvoDatabaseMigrator
    {
        #region "Ctor."

        public EvoDbCommerceMigrator(ILogger? log = null) : base("E2C", log)
        {
            Add<EvoDbCommerce_Init>();
        }

        #endregion
    }

    #endregion
}
