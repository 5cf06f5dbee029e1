using ALVERO.CalvoVo.Data.Evo.Migrations;
using ALVERO.CalvoVo.Data.Internals.Migrations;
using Microsoft.Extensions.Logging;

namespace ALVERO.CalvoVo.Data.Internals;

/// <summary>
/// Esegue la migrazione del database dei plugin WooCommerce.
/// </summary>
/// <param name="log">
///     <para>
///     Il servizio di log di <see cref="ALVERO.CalvoVo" />.
///     </para>
/// </param>
/// <seealso cref="CommerceDatabaseMigrator" />
internal sealed class WooDbMigrator : CommerceDatabaseMigrator
{
    /// <summary>
    /// Upgrades are registered under the "WOO" key and listed in version order: initial schema
    /// first, then the step from version 1 to 2.
    /// </summary>
    public WooDbMigrator(ILogger<WooDbMigrator> log)
        : base("WOO", log)
    {
        Add<WooCommerceDb_Init>();
        Add<WooCommerceDb_1_2>();
    }
}
