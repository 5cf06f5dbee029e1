using ALVERO.CalvoVo.Data.Internals;
using ALVERO.CalvoVo.Shops;
using ALVERO.Hosting;

namespace ALVERO.CalvoVo.Hosting;

/// <summary>
/// Fornisce metodi di estensione per configurare <see cref="CalvoVoBuilder"/> per CalvoVo.
/// </summary>
public static class CalvoVoBuilderExtensions
{
    /// <summary>
    /// Configura il supporto per WooCommerce utilizzando l'<see cref="CalvoVoBuilder"/> specificato.
    /// </summary>
    /// <param name="builder">
    ///     <para>
    ///     L'<see cref="CalvoVoBuilder"/> da configurare.
    ///     </para>
    /// </param>
    /// <returns>
    ///     <para>
    ///     Il valore di <paramref name="builder"/>.
    ///     </para>
    /// </returns>
    public static CalvoVoBuilder AddWooCommerce(this CalvoVoBuilder builder)
    {
        // Registers the database upgrades alongside the shop so its tables exist before the shop
        // is used.
        builder.Services.AddEvoMigrator<WooDbMigrator>();
        // The shop is registered with the number 11; changing it may detach data already stored
        // under that number.
        return builder.Add<WooShop>(WooShop.EvoTypeId);
    }
}
