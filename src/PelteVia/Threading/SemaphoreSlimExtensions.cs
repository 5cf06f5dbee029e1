namespace PelteVia.Threading;

public static class SemaphoreSlimExtensions
{
    /// <summary>
    /// Wakes every waiter, raising the count as far as the semaphore allows.
    /// </summary>
    public static void ReleaseAll(this SemaphoreSlim semaphore)
    {
        var count = int.MaxValue - semaphore.CurrentCount;
        if (count <= 0)
            return;

        try
        {
            semaphore.Release(count);
        }
        catch (SemaphoreFullException)
        {
            // A semaphore with a lower maximum count has no waiter to wake past it.
        }
    }
}
