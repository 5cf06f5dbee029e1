using ALVERO.Evo2SdI.PEC.Internals;
using Microsoft.Extensions.DependencyInjection;

namespace ALVERO.Evo2SdI.PEC.Hosting;

/// <summary>
/// Servizi per la gestione dell'invio dello Sdi.
/// </summary>
public class Evo2SdiBuilder
{
  /// <inheritdoc cref="Evo2SdiBuilder"/>
  public Evo2SdiBuilder(IServiceCollection services)
  {
    // Both are singletons, so one Evo2Sdi and one set of parameters are shared for the lifetime of
    // the container.
    services.AddSingleton<Evo2Sdi>();
    services.AddSingleton<AlveroSdiParameters>();
  }
}
