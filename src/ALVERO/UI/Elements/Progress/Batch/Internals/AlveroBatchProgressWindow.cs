/*
 * A progress window that splits work among keyed controllers, each a light view over the same
 * window. Controllers are created lazily and kept in a concurrent dictionary. GetController
 * creates missing entries, while TryGetController only looks them up and returns null when absent.
 * Each controller stores its own percent and, on every set, pushes the average of all known
 * percents to the owner. Messages logged through a controller pass through the formatter before
 * reaching the owner's log. Once destruction is notified, the dictionary is cleared and both
 * lookups throw ObjectDisposedException.
 */
using ALVERO.UI.Elements.Progress.Internals;
using ALVERO.UI.Hosting;
using ALVERO.UI.Hosting.Internals;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ALVERO.UI.Elements.Progress.Batch.Internals
{
    internal class AlveroBatchProgressWindow<TKey>(AlveroUIProcess hostingProcess,uint wndId,
                                                AlveroBatchProgressWindowOptions<TKey> options)
                                                : AlveroProgressWindow(hostingProcess, wndId, options)
                                                , IAlveroBatchProgressWindow<TKey>
    {
        /// <summary>
        /// Chosen once at construction; the default formatter returns the message untouched and
        /// leaves the severity as it is.
        /// </summary>
        private readonly AlveroBatchProgressWindowOptions<TKey>.MessageFormatter _msgFormatter = options.Formatter ?? DefaultFormatter;

        private ConcurrentDictionary<TKey, Controller> Controllers { get; } = [];

        public IAlveroProgressController? TryGetController(TKey key)
        {
            EnsureNotDisposed();
            return Controllers.GetValueOrDefault(key);
        }

        public IAlveroProgressController GetController(TKey key)
        {
            EnsureNotDisposed();
            // If two first calls for one key race, the factory may run twice, but only one
            // controller is stored and returned to both.
            return Controllers.GetOrAdd(key, k => new Controller(k, this));
        }

        private void EnsureNotDisposed()
        {
            // WasDestroyed turns true once NotifyDestroyed cancels the base window's destruction
            // token.
            if(WasDestroyed) {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        internal override void NotifyDestroyed()
        {
            base.NotifyDestroyed();
            // The base call runs first so WasDestroyed is already true and new lookups throw;
            // controllers callers still hold keep forwarding to the owner.
            Controllers.Clear();
        }

        private static string DefaultFormatter(ref LogLevel severity, TKey controllerKey, string message) => message;
        
        private sealed class Controller(TKey key, AlveroBatchProgressWindow<TKey> owner) : IAlveroProgressController
        {
            private float? _lastPercent;

            #region IAlveroProgressController

            public TKey Key { get; } = key;

            public AlveroBatchProgressWindow<TKey> Owner { get; } = owner;

            public float? Percent
            {
                get
                {
                    // Every controller locks the same owner, so all per-key percents of one window
                    // share a single lock.
                    lock(Owner) {
                        return _lastPercent;
                    }
                }
                set
                {
                    lock(Owner) {
                        _lastPercent = value;
                    }
                    // The average is computed outside the lock and skips controllers with no
                    // percent: keys at 20, null and 60 give (20 + 60) / 2 = 40. If every percent
                    // is null, Average returns null.
                    Owner.Percent = Owner
                                    .Controllers
                                    .Values
                                    .Select(c => c.Percent)
                                    .Where(v => v.HasValue)
                                    .Average();
                }
            }

            #endregion IAlveroProgressController

            #region IAlveroWindow

            /// <summary>
            /// These members forward to the owner, so every controller shares the window's id,
            /// status and user cancellation.
            /// </summary>
            public IAlveroUIProcess HostingProcess => Owner.HostingProcess;
            
            public uint Id => Owner.Id;

            public string Status => Owner.Status;

            public CancellationToken UserCancellation => Owner.UserCancellation;

            public event EventHandler? UserCanceled
            {
                add => Owner.UserCanceled += value;
                remove => Owner.UserCanceled -= value;
            }

            #endregion IAlveroWindow

            #region ILogger

            public void AppendMessage(LogLevel severity, string caption)
            {
                // Severity is passed by reference, so a level changed by the formatter is the one
                // the owner logs.
                caption = Owner._msgFormatter.Invoke(ref severity, Key, caption);
                Owner.AppendMessage(severity, caption);
            }

            #endregion ILogger

            #region IAlveroWindowContainer

            /// <summary>
            /// Exposes the window id through the container interface's nullable Id.
            /// </summary>
            uint? IAlveroWindowContainer.Id => Id;

            #endregion IAlveroWindowContainer
        }
    }
}
