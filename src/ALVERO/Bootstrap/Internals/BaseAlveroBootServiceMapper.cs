/*
 * Binds the two boot calls, PreBoot and GetBootInfo, to pipe message names. It sends both pipe
 * requests and direct interface calls to the same two abstract hooks. Map must run on the pipe
 * options before requests can reach the hooks; subclasses only supply OnPreBootAsync and
 * OnGetBootInfoAsync.
 */
using PelteVia.SeTC;
using PelteVia.SeTC.Options;

using ALVERO.Bootstrap.Internals;

namespace ALVERO.Bootstrap.Internals;

abstract class BaseAlveroBootServiceMapper : IAlveroBootServiceMapper
{
    /// <summary>
    /// The convention string repeats the request name passed to Map below. The wrapper exists so
    /// the pre-boot values travel as one payload.
    /// </summary>
    [SetcConvention("ALVERO.Bootstrap.Internals.AlveroBootService.PreBoot")]
    private record PreBootParams
    {
        public PreBootParams(AlveroPreBootParams preParams)
        {
            PreParams = preParams;
        }

        public AlveroPreBootParams PreParams { get; init; }
    }

    /// <summary>
    /// This request carries no data; its reply is an AlveroBootInfo.
    /// </summary>
    [SetcConvention("ALVERO.Bootstrap.Internals.AlveroBootService.GetBootInfo")]
    private record GetBootInfoParams;

    public void Map(SetcPipeOptions options)
    {
        if(options == null)
            throw new ArgumentNullException(nameof(options));

        // The handler unwraps the payload and returns the hook's task, so the reply carries no
        // value.
        options.Map<PreBootParams>((req, cancellationToken) =>
            {
                var preParams = req.PreParams;
                return OnPreBootAsync(preParams, cancellationToken);
            },
            "ALVERO.Bootstrap.Internals.AlveroBootService.PreBoot");

        // The extra name labels the reply type on the wire; renaming AlveroBootInfo on one side alone
        // breaks decoding.
        options.Map<GetBootInfoParams, AlveroBootInfo>((req, cancellationToken) =>
            {
                return OnGetBootInfoAsync(cancellationToken);
            },
            "ALVERO.Bootstrap.Internals.AlveroBootService.GetBootInfo",
            "ALVERO.Bootstrap.Internals.AlveroBootInfo");
    }

    protected abstract Task OnPreBootAsync(AlveroPreBootParams preParams, CancellationToken cancellationToken = default);

    protected abstract Task<AlveroBootInfo> OnGetBootInfoAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The explicit interface members let in-process callers reach the same hooks that pipe
    /// requests reach.
    /// </summary>
    Task IAlveroBootService.PreBootAsync(AlveroPreBootParams preParams, CancellationToken cancellationToken)
        => OnPreBootAsync(preParams, cancellationToken);

    Task<AlveroBootInfo> IAlveroBootService.GetBootInfoAsync(CancellationToken cancellationToken)
        => OnGetBootInfoAsync(cancellationToken);

}
