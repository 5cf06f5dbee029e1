/*
 * Sends an order-upserted notification through the pipe writer given at construction. The id is
 * wrapped in a private parameter record and passed to SendAsync with a name string that matches
 * the record's SetcConvention attribute.
 */
using PelteVia.SeTC;

namespace ALVERO.CalvoVo.Internals;

public readonly struct AlveroCommerceCallbackService : IAlveroCommerceCallbackService
{
    public ISetcPipeWriter PipeWriter { get; }

    public AlveroCommerceCallbackService(ISetcPipeWriter pipeWriter)
    {
        PipeWriter = pipeWriter ?? throw new ArgumentNullException(nameof(pipeWriter));
    }

    public Task OrdineWasUpsertedAsync(
        int idOrdine,
        CancellationToken cancellationToken = default)
    {
        var callParams = new OrdineWasUpsertedParams(
            IdOrdine: idOrdine);

        // The third argument is the same string the SetcConvention attribute on
        // OrdineWasUpsertedParams carries.
        return PipeWriter.SendAsync(
            callParams,
            cancellationToken,
            "ALVERO.CalvoVo.Internals.AlveroCommerceCallbackService.OrdineWasUpserted");
    }

    [SetcConvention("ALVERO.CalvoVo.Internals.AlveroCommerceCallbackService.OrdineWasUpserted")]
    private record OrdineWasUpsertedParams(
        int IdOrdine);
}
