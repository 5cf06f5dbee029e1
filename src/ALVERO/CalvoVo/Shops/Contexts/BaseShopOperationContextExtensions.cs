/*
 * Runs a shop connection through the context's RunAsync, so failures take the context's exception
 * handling. It shows a status on the UI and awaits the shop's ConnectAsync. On failure it tags the
 * exception with the shop parameters and a dialog callback before rethrowing.
 */
using ALVERO.CalvoVo.Data.Evo.Model;
using ALVERO.CalvoVo.Shops.Contexts.Internals;
using ALVERO.Resilience;
using ALVERO.UI.Elements.Dialogs;
using ALVERO.UI.Elements.Progress;
using ALVERO.UI.Exceptions;

using PelteVia.Threading;
using System;
using System.Threading.Tasks;

namespace ALVERO.CalvoVo.Shops.Contexts;

internal static class BaseShopOperationContextExtensions
{
    public static LibValueTask ConnectAsync(this BaseShopOperationContext context,
        CancellationToken cancellationToken)
    {
        return context.RunAsync(new AlveroAsyncRetryAction(async (alveroAsyncRetryContext, alveroAsyncRetryAttempt) =>
        {
            context.UI.TrySetStatus($"Connessione a {context.ShopParameters} in corso...");

            try
            {
                await context.Shop.ConnectAsync(context, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The parameters are stored on the exception itself, so the static dialog
                // callback, which captures nothing, can read them back from ex.Data later.
                ex.Data["shop"] = context.ShopParameters;
                ex.SetAlveroExceptionData(OnConfigureConnectException);
                throw;
            }
        }));

        static void OnConfigureConnectException(AlveroExceptionData exData)
        {
            exData.OnConfigureDialog += OnConfigureDialog;

            static void OnConfigureDialog(Exception ex, AlveroDialogOptions dialogOptions)
            {
                // The ??= keeps any main instruction already set. The generic text is used when
                // the "shop" entry is missing or is not EvoShopParameters.
                if (ex.Data["shop"] is EvoShopParameters shopParameters) dialogOptions.MainInstruction ??= $"Connessione a `{shopParameters}` non riuscita";
                else dialogOptions.MainInstruction ??= "Connessione al negozio non riuscita";
            }
        }
    }
}
