/*
 * Stores a service provider, an optional options name and a callback, and runs the callback with
 * that provider on an options instance only when the requested name matches.
 */
using Microsoft.Extensions.Options;

namespace PelteVia.Extensions.Options.Internals;

internal abstract class BaseServicedNameOptionsAction<TOptions>(IServiceProvider serviceProvider, string? name, Action<IServiceProvider, TOptions> action) where TOptions : class
{
    public IServiceProvider ServiceProvider { get; } = serviceProvider;

    public string? Name { get; } = name;

    public Action<IServiceProvider, TOptions> Action { get; } = action;

    /// <summary>
    /// A null Name matches every name; a false result means the callback was skipped. A null Action
    /// still returns true.
    /// </summary>
    protected bool TryInvoke(string? name, TOptions options)
    {
        // Ignore options whose name differs from the registered one
        if (Name != null && name != Name) return false;

        Action?.Invoke(ServiceProvider, options);

        return true;
    }

    /// <summary>
    /// Targets the default options name, so it runs when Name is null or equals that default.
    /// </summary>
    protected bool TryInvoke(TOptions options) => TryInvoke(Microsoft.Extensions.Options.Options.DefaultName, options);
}
