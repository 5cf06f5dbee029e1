/*
 * Internal contract for an async pre-boot step taking AlveroPreBootParams and a later
 * AlveroBootInfo query.
 */
namespace ALVERO.Bootstrap.Internals;

internal interface IAlveroBootService
{
    Task PreBootAsync(
        AlveroPreBootParams preParams,
        CancellationToken cancellationToken = default
    );

    Task<AlveroBootInfo> GetBootInfoAsync(
        CancellationToken cancellationToken = default
    );
}
