/*
 * Extension methods that open dialogs from any window container through that container's hosting
 * process. CreateDialogAsync sets the container as the dialog's parent and then delegates
 * creation. ShowDialogAsync builds on it to create, show and dispose a dialog in one call.
 */
using PelteVia.Threading;
using ALVERO.UI.Elements.Dialogs;
using System.Threading;

namespace ALVERO.UI.Elements.Progress
{
    public static class AlveroWindowContainerExtensions
    {
        public static LibValueTask<IAlveroDialog> CreateDialogAsync(this IAlveroWindowContainer parent, AlveroDialogOptions options, CancellationToken cancellationToken = default)
        {
            // Only fills an unset parent, so an explicit ParentWindow is kept; note that the
            // caller's options object itself is modified.
            options.ParentWindow ??= parent;
            return parent.HostingProcess.CreateDialogAsync(options, cancellationToken);
        }

        public static async LibValueTask<IAlveroDialogState> ShowDialogAsync(this IAlveroWindowContainer parent,
                                                                          AlveroDialogOptions options,
                                                                          CancellationToken cancellationToken = default)
        {
            var dialog = await CreateDialogAsync(parent, options, cancellationToken);

            try {
                await dialog.ShowAsync(cancellationToken);
                return dialog;
            }
            finally {
                // Runs whether ShowAsync completes or throws; on success the dialog is disposed
                // before the caller receives it as its state.
                if(dialog != null) { await dialog.DisposeAsync(); }
            }
        }
    }
}
