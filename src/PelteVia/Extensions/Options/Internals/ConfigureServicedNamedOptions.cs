/*
 * Connects the name-filtered callback to the options configure stage, with both Configure
 * overloads forwarding to TryInvoke.
 */
using Microsoft.Extensions.Options;

namespace PelteVia.Extensions.Options.Internals;

internal class ConfigureServicedNamedOptions<TOptions>(IServiceProvider serviceProvider, string? name, Action<IServiceProvider, TOptions> action)
    : BaseServicedNameOptionsAction<TOptions>(serviceProvider, name, action), IConfigureNamedOptions<TOptions> where TOptions : class
{
    /// <summary>
    /// The TryInvoke result is discarded, so a non-matching name is skipped silently.
    /// </summary>
    public virtual void Configure(string? name, TOptions options) => TryInvoke(name, options);

    public void Configure(TOptions options) => TryInvoke(options);
}
