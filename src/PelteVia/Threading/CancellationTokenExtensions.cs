/*
 * Gives a task that finishes only once the token is canceled; with an uncancelable token it never
 * finishes.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.Threading;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class CancellationTokenExtensions
{
    public static Task WaitAsync(this CancellationToken cancellationToken)
    {
        return Task.Delay(Timeout.Infinite, cancellationToken).IgnoreCancellationAsync();
    }
}
