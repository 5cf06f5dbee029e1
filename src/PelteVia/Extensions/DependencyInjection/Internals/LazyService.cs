using Microsoft.Extensions.DependencyInjection;

namespace PelteVia.Extensions.DependencyInjection.Internals;

/// <summary>
/// A <see cref="Lazy{T}"/> that resolves <typeparamref name="T"/> from the container on first use.
/// </summary>
internal sealed class LazyService<T>(IServiceProvider serviceProvider) : Lazy<T>(serviceProvider.GetRequiredService<T>) where T : notnull;
