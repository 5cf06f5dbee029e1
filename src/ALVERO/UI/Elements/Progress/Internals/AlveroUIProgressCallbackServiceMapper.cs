/*
 * Routes host callbacks for cancellation and closing to the progress window registered under the
 * given id in ActiveWindows. An unknown id yields a faulted task carrying
 * UnknownAlveroWindowException instead of a synchronous throw. Exceptions from the window's
 * notification are also returned inside the task.
 */
using PelteVia.Extensions.DependencyInjection;
using ALVERO.UI.Internals;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace ALVERO.UI.Elements.Progress.Internals
{
    internal class AlveroUIProgressCallbackServiceMapper: BaseAlveroUIProgressCallbackServiceMapper
    {
        /// <summary>
        /// Keyed by window id, so concurrent callbacks can look up their target window without
        /// further locking.
        /// </summary>
        internal readonly ConcurrentDictionary<uint, AlveroProgressWindow> ActiveWindows = new();

        public AlveroUIProgressCallbackServiceMapper() { }

        protected override Task OnCanceledAsync(uint wndId, CancellationToken cancellationToken = default)
        {
            // A lookup miss faults the returned task, so callers observe the error only when they
            // await it.
            if(!ActiveWindows.TryGetValue(wndId, out var instance))
                return Task.FromException(new UnknownAlveroWindowException(wndId));
            try {
                instance.NotifyCanceled();
                return Task.CompletedTask;
            }
            catch(Exception ex) {
                return Task.FromException(ex);
            }
        }

        protected override Task OnClosedAsync(uint wndId, CancellationToken cancellationToken = default)
        {
            // The entry remains in ActiveWindows after this call; only the window's destruction
            // token changes.
            if(!ActiveWindows.TryGetValue(wndId, out var instance))
                return Task.FromException(new UnknownAlveroWindowException(wndId));
            try {
                instance.NotifyDestroyed();
                return Task.CompletedTask;
            }
            catch(Exception ex) {
                // Wrapping the exception keeps the failure inside the returned task, matching the
                // cancel path above.
                return Task.FromException(ex);
            }
        }
    }
}
