using PelteVia.SeTC;
using PelteVia.SeTC.Options;

namespace ALVERO.Evo2SdI.PEC.Internals;

/// <summary>
/// Implementa il mapping lato server di <see cref="IAlveroSdiService"/> verso SeTC.
/// </summary>
/// <remarks>
/// Questa classe viene utilizzata da un generatore di codice SeTC.
/// Qualunque tipo o metodo dichiarato in questa classe deve essere visibile al generatore.
/// </remarks>
public abstract class BaseAlveroSdiServiceMapper : IAlveroSdiServiceMapper
{
  /// <summary>
  /// The convention name must match the route passed to Map below, or requests will not reach the
  /// handler.
  /// </summary>
  [SetcConvention("ALVERO.Evo2SdI.PEC.Internals.AlveroSdiService.Invia")]
  private record InviaParams(
    AlveroSdiOutMessage PecMessage);

  /// <summary>
  /// The interface call and the pipe request both go through OnInviaAsync, so a derived class
  /// implements sending in one place.
  /// </summary>
  Task IAlveroSdiService.InviaAsync(AlveroSdiOutMessage pecMessage, CancellationToken cancellationToken)
    => OnInviaAsync(pecMessage, cancellationToken);

  /// <summary>
  /// Invia un messaggio allo SdI.
  /// </summary>
  protected abstract Task OnInviaAsync(AlveroSdiOutMessage pecMessage, CancellationToken cancellationToken = default);

  /// <inheritdoc/>
  public void Map(SetcPipeOptions options)
  {
    // Null options are rejected before any mapping is registered.
    if (options is null)
      throw new ArgumentNullException(nameof(options));
    // Unpacks the PecMessage from the incoming request and forwards it, with the pipe's
    // cancellation token, to OnInviaAsync.
    options.Map<InviaParams>(
      (req, cancellationToken) =>
      {
        AlveroSdiOutMessage pecMessage = req.PecMessage;
        return OnInviaAsync(pecMessage, cancellationToken);
      },
      "ALVERO.Evo2SdI.PEC.Internals.AlveroSdiService.Invia");
  }
}
