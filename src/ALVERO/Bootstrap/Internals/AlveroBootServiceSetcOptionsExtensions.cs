/*
 * Registers a boot-service mapper's handlers on any pipe options type and returns the same options
 * object, so setup calls can be chained. A null argument throws ArgumentNullException.
 */
using PelteVia.SeTC;
using PelteVia.SeTC.Options;

using ALVERO.Bootstrap.Internals;

namespace ALVERO.Bootstrap.Internals;

static class AlveroBootServiceSetcOptionsExtensions
{
    public static TOptions MapAlveroBootService<TOptions>(this TOptions options, IAlveroBootServiceMapper mapper)
    where
        TOptions : SetcPipeOptions
    {
        if(options == null)
            throw new ArgumentNullException(nameof(options));

        if(mapper == null)
            throw new ArgumentNullException(nameof(mapper));

        options.Map(mapper);

        return options;
    }
}
