using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.Collections;

/// <summary>
/// Represents an enumerable async collection that can calculate the number of elements.
/// </summary>
/// <typeparam name="T">The type of the elements.</typeparam>
public interface IAsyncCountableEnumerable<T> : IAsyncEnumerable<T>
{
    /// <summary>
    /// Returns the current instance of the enumerable as a <see cref="IAsyncCountedEnumerable{T}"/>.
    /// </summary>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to abort the async-await operations.</param>
    /// <returns>A new instance of <see cref="IAsyncCountedEnumerable{T}"/> representing the current instance (Count property already setted).</returns>
    public async ValueTask<IAsyncCountedEnumerable<T>> ToAsyncCountedEnumerable(CancellationToken cancellationToken = default)
    {
        // Default path for implementations without their own caching: counts on every call.
        var count = await CountAsync(cancellationToken).ConfigureAwait(false);
        // Reuses the counted wrapper tracked for this source when the count is unchanged.
        return AsyncCountedEnumerable.GetTrackedOrCreate(this, count);
    }

    /// <summary>
    /// Counts the current enumerable, equivalent to calling <see cref="ToAsyncCountedEnumerable(CancellationToken)"/> and getting the <see cref="IAsyncCountedEnumerable{T}.Count"/> value.
    /// </summary>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to abort the async-await operations</param>
    /// <returns>The count of the elements.</returns>
    public ValueTask<long> CountAsync(CancellationToken cancellationToken = default);
}
