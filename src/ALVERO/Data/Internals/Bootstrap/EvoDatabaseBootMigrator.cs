/*
 * Migrator named $BOOT that creates and fills the boot table, applying the 0→1 step and then the
 * 1→2 step.
 */
using EvoWorkhorse.Abstractions.Data.Migrations;
using Microsoft.Extensions.Logging;

#pragma warning disable CS9107 // Parameter is captured into the state of the enclosing type and its value is also passed to the base constructor. The value might be captured by the base class as well.

namespace ALVERO.Data.Internals.Bootstrap;

internal class EvoDatabaseBootMigrator
        : EvoDatabaseMigrator
{
    public EvoDatabaseBootMigrator(ILogger<EvoDatabaseBootMigration> log)
        : base("$BOOT", log)
    {
        // With LatestOnly set, the pool factory keeps this migrator only for the anno 0 pool.
        LatestOnly = true;

        Add<Migrations.EvoDbBoot_0_1>();
        Add<Migrations.EvoDbBoot_1_2>();
    }
}
