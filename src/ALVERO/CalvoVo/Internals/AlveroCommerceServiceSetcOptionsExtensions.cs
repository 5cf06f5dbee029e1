/*
 * Registers an IAlveroCommerceServiceMapper on any SetcPipeOptions subtype through Map, returning
 * the same instance for chaining.
 */
using PelteVia.SeTC.Options;

namespace ALVERO.CalvoVo.Internals;

public static class AlveroCommerceServiceSetcOptionsExtensions
{
    public static TOptions MapAlveroCommerceService<TOptions>(
        this TOptions options,
        IAlveroCommerceServiceMapper mapper)
        where TOptions : SetcPipeOptions
    {
        // Both nulls are rejected before Map runs, so options stay unchanged.
        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        if (mapper is null)
        {
            throw new ArgumentNullException(nameof(mapper));
        }

        options.Map(mapper);

        return options;
    }
}
