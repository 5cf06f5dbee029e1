/*
 * A progress window that mirrors the last status and percent locally and pushes both to the UI
 * host on every change. Each setter stores its own value and reads the other under a lock on the
 * hosting process, then sends the pair through a fresh progress service. Those calls are not
 * awaited, so setters return at once. One token source marks destruction and is passed to every
 * service call; the other marks user cancellation and backs UserCancellation. The callback mapper
 * drives both through NotifyCanceled and NotifyDestroyed.
 */
using PelteVia.Threading;
using ALVERO.UI.Elements.Internals;
using ALVERO.UI.Hosting.Internals;
using ALVERO.UI.Internals;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;

namespace ALVERO.UI.Elements.Progress.Internals
{
    internal class AlveroProgressWindow : BaseAlveroWindow, IAlveroProgressWindow
    {
        internal AlveroProgressWindow(AlveroUIProcess hostingProcess, uint wndId, AlveroProgressWindowOptions options)
                                    : base(hostingProcess, wndId)
        {
            // A null initial status becomes empty here, whereas Serialize sends its placeholder
            // text for the same case.
            _lastStatus = options.InitialStatus ?? string.Empty;
        }

        /// <summary>
        /// Becomes true once NotifyDestroyed runs and stays true; derived windows use it to reject
        /// further use.
        /// </summary>
        internal bool WasDestroyed => _destroyedCts.IsCancellationRequested;
        private readonly CancellationTokenSource _destroyedCts = new();
        private readonly CancellationTokenSource _userCancelCts = new();

        #region IAlveroProgressWindow

        public event EventHandler? UserCanceled;
        public CancellationToken UserCancellation => _userCancelCts.Token;

        public float? Percent
        {
            get
            {
                lock(HostingProcess) {
                    return _lastPercent;
                }
            }
            set
            {
                string status;
                // The status is read in the same locked step as the percent is written, so the
                // pair sent reflects one snapshot rather than a torn mix.
                lock(HostingProcess) {
                    status = _lastStatus;
                    _lastPercent = value;
                }
                // Passing the destruction token lets pending updates be cancelled after the host
                // reports the window closed.
                new AlveroUIProgressService(HostingProcess).SetProgressStatusAsync(Id, status, value, _destroyedCts.Token);
            }
        }

        public string Status
        {
            get
            {
                lock(HostingProcess) {
                    return _lastStatus;
                }
            }
            set
            {
                float? percent;
                lock(HostingProcess) {
                    percent = _lastPercent;
                    _lastStatus = value;
                }
                new AlveroUIProgressService(HostingProcess).SetProgressStatusAsync(Id, value, percent, _destroyedCts.Token);
            }
        }
        private string _lastStatus;
        private float? _lastPercent;

        /// <summary>
        /// Severity is sent as its byte value; the call is not awaited and is tied to the
        /// destruction token.
        /// </summary>
        public void AppendMessage(LogLevel severity, string caption)
            => new AlveroUIProgressService(HostingProcess).AddProgressLogEntryAsync(Id,
                                                                                 new(caption, severity.ToAlveroUIConstant()),
                                                                                 _destroyedCts.Token);

        #endregion IAlveroProgressWindow

        #region ILibAsyncDisposable

        /// <summary>
        /// Asks the host to finalize the window; the window is only marked destroyed later, when
        /// the close callback calls NotifyDestroyed.
        /// </summary>
        public LibValueTask DisposeAsync()
            => new AlveroUIProgressService(HostingProcess).FinalizeProgressWndAsync(Id, _destroyedCts.Token);

        #endregion ILibAsyncDisposable

        internal void NotifyCanceled()
        {
            // The token is cancelled before the event fires, so handlers already see
            // UserCancellation as cancelled.
            _userCancelCts.Cancel();
            UserCanceled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Virtual so the batch window can also drop its controllers after the destruction token is
        /// cancelled.
        /// </summary>
        internal virtual void NotifyDestroyed() => _destroyedCts.Cancel();
    }
}
