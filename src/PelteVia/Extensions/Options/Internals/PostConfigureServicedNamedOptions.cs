/*
 * Connects the name-filtered callback to the post-configure stage, which the options framework
 * runs after the configure actions; it skips names that don't match.
 */
using Microsoft.Extensions.Options;

namespace PelteVia.Extensions.Options.Internals;

internal class PostConfigureServicedNamedOptions<TOptions>(IServiceProvider serviceProvider, string? name, Action<IServiceProvider, TOptions> action)
    : BaseServicedNameOptionsAction<TOptions>(serviceProvider, name, action), IPostConfigureOptions<TOptions> where TOptions : class
{
    public void PostConfigure(string? name, TOptions options) => TryInvoke(name, options);
}
