using ALVERO.UI.Hosting;
using ALVERO.Evo2SdI.PEC.Internals;
using Microsoft.Extensions.DependencyInjection;

namespace ALVERO.Evo2SdI.PEC.Hosting;

/// <summary>
/// Estensioni per la <see cref="IServiceCollection"/>.
/// </summary>
public static class ServiceCollectionExtensions
{
  /// <summary>
  /// Aggiunge i servizi per l'invio dello SdI via PEC.
  /// </summary>
  /// <param name="services">
  /// La collezione dei servizi.
  /// </param>
  /// <param name="configure">
  /// Azione per inizializzare il <see cref="Evo2SdiBuilder"/> dei servizi.
  /// </param>
  /// <returns>
  /// Il <see cref="Evo2SdiBuilder"/> associato ai servizi.
  /// </returns>
  public static Evo2SdiBuilder AddEvo2Sdi(this IServiceCollection services, Action<Evo2SdiBuilder>? configure = null)
  {
    // The builder constructor registers the services, so they are added even when configure is
    // null.
    Evo2SdiBuilder builder = new Evo2SdiBuilder(services);
    configure?.Invoke(builder);
    return builder;
  }
}
