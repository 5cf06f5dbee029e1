using PelteVia.SeTC;
using PelteVia.SeTC.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.SeTC.Options
{
    public static partial class SetcPipeOptionsExtensions
    {
        /// <summary>
        /// Configura il mapping per il forwarding della richiesta con la funzione di forwarding fornita.
        /// </summary>
        /// <param name="rspConvention">Se non specificato, restituisce l'oggetto di risposta di default</param>
        /// <returns></returns>
        public static SetcPipeOptions Forward<TReqWrap, TRspWrap>(this SetcPipeOptions opts,
                Func<ISetcRequest<TReqWrap>, CancellationToken, Task<SetcPayload>> forwardHandler,
                string convention,
                string rspConvention = "")
        {
            // convention is declared non-nullable, but a null passed anyway falls back to the
            // default convention of the wrapped request type.
            if (convention == null)
                convention = SetcConvention<TReqWrap>.Default;
            if (forwardHandler == null)
                throw new ArgumentNullException(nameof(forwardHandler));

            return Map<TReqWrap>(opts, async ctx =>
            {
                // The InvalidCastException is only reached if As returns null; a failed conversion
                // that throws inside As propagates with its own exception.
                var reqWrap = ctx.ReqPayload.As<TReqWrap>()
                                    ?? throw new InvalidCastException(
                                        $"Impossibile convertire {ctx.ReqPayload} in {typeof(TReqWrap)}.");

                // The empty-string default is not null, so the ?? fallback to the TRspWrap
                // convention applies only when null is passed on purpose.
                var req = new SetcRequest<TReqWrap>(reqWrap)
                {
                    ExpectedResponseType = typeof(TRspWrap),
                    ExpectedResponseConvention = rspConvention ?? SetcConvention<TRspWrap>.Default,
                };

                try
                {
                    // A handler that returns a null Task gives a default response payload instead
                    // of a NullReferenceException on await.
                    ctx.RspPayload = await (forwardHandler(req, ctx.CancellationToken)
                        ?? Task.FromResult<SetcPayload>(default!) //eventuale rinuncia a gestire il forwarding
                        ).ConfigureAwait(false);
                }
                catch (SetcRequestFailedException ex)
                {
                    // With PrivateExceptions set, SetError logs the exception and sends a stock message.
                    ctx.SetError(opts.PrivateExceptions ? opts.Logger : null, ex, ex.Convention);
                }
                catch(SetcPipeClosedException)
                {
                    //pipe chiuso, non c'è più niente da fare
                    //-> chiudiamo anche dalla nostra parte se il pipe non è già chiuso
                    ctx.Receiver.CloseAsync();
                }
            }, convention);
        }

        /// <summary>
        /// Configura il mapping per il forwarding della richiesta con la funzione di forwarding fornita.
        /// </summary>
        /// <param name="rspConvention">Se non specificato, restituisce l'oggetto di risposta di default</param>
        /// <returns></returns>
        public static SetcPipeOptions Forward<TReqWrap, TRspWrap>(this SetcPipeOptions opts,
                Func<ISetcRequest<TReqWrap>, CancellationToken, ISetcPipeWriter> pipeFactory,
                string convention,
                string? rspConvention = "")
        {
            if (pipeFactory == null) 
                throw new ArgumentNullException(nameof(pipeFactory));

            return Forward<TReqWrap, TRspWrap>(opts,
                (req, ct) =>
                {
                    // A null writer fails this request with an ArgumentException; that exception
                    // is not caught by Forward's handler, so it leaves the mapping.
                    var pipeWriter = pipeFactory(req, ct)
                        ?? throw new ArgumentException(
                            $"La funzione ha restituito un'istanza {nameof(ISetcPipeWriter)} nulla.",
                                nameof(pipeFactory));
                    return pipeWriter.SendAsync(req, ct);
                }, convention, rspConvention!);
        }

        /// <summary>
        /// Configura il mapping per il forwarding della richiesta con la funzione di forwarding fornita.
        /// </summary>
        /// <param name="rspConvention">Se non specificato, restituisce l'oggetto di risposta di default</param>
        /// <returns></returns>
        public static SetcPipeOptions Forward<TReqWrap, TRspWrap>(this SetcPipeOptions opts,
                Func<CancellationToken, ISetcPipeWriter> pipeFactory,
                string convention,
                string rspConvention = "")
        {
            if (pipeFactory == null)
                throw new ArgumentNullException(nameof(pipeFactory));

            // The factory is called once per forwarded request, so it can return a different
            // writer each time, for example a ResettableSetcPipe.
            return Forward<TReqWrap, TRspWrap>(opts, (req, ct) =>
                    pipeFactory(ct), convention, rspConvention);
        }

        /// <summary>
        /// Configura il mapping per il forwarding della richiesta con la funzione di forwarding fornita.
        /// </summary>
        /// <param name="rspConvention">Se non specificato, restituisce l'oggetto di risposta di default</param>
        /// <returns></returns>
        public static SetcPipeOptions Forward<TReqWrap, TRspWrap>(this SetcPipeOptions opts,
                ISetcPipeWriter destination,
                string convention,
                string rspConvention = "")
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            // Every request goes to the same destination writer; this method does not own it and
            // never disposes it.
            return Forward<TReqWrap, TRspWrap>(opts, (req, ct) =>
                destination, convention, rspConvention);
        }

        /// <summary>
        /// Configura il mapping per il forwarding della richiesta con la funzione di forwarding fornita.
        /// </summary>
        /// <param name="rspConvention">Se non specificato, restituisce l'oggetto di risposta di default</param>
        /// <returns></returns>
        public static SetcPipeOptions Forward<TWrap>(this SetcPipeOptions opts,
                Func<ISetcRequest<TWrap>, CancellationToken, Task<SetcPayload>> forwardHandler,
                string convention,
                string rspConvention = "")
            => Forward<TWrap, TWrap>(opts, forwardHandler, convention, rspConvention);

        /// <summary>
        /// Configura il mapping per il forwarding della richiesta con la funzione di forwarding fornita.
        /// </summary>
        /// <param name="rspConvention">Se non specificato, restituisce l'oggetto di risposta di default</param>
        /// <returns></returns>
        public static SetcPipeOptions Forward<TWrap>(this SetcPipeOptions opts,
                Func<ISetcRequest<TWrap>, CancellationToken, ISetcPipeWriter> pipeFactory,
                string convention,
                string rspConvention = "")
            => Forward<TWrap, TWrap>(opts, pipeFactory, convention, rspConvention);

        /// <summary>
        /// Configura il mapping per il forwarding della richiesta con la funzione di forwarding fornita.
        /// </summary>
        /// <param name="rspConvention">Se non specificato, restituisce l'oggetto di risposta di default</param>
        /// <returns></returns>
        public static SetcPipeOptions Forward<TWrap>(this SetcPipeOptions opts,
                Func<CancellationToken, ISetcPipeWriter> pipeFactory,
                string convention,
                string rspConvention = "")
            => Forward<TWrap, TWrap>(opts, pipeFactory, convention, rspConvention);

        /// <summary>
        /// Configura il mapping per il forwarding della richiesta con la funzione di forwarding fornita.
        /// </summary>
        /// <param name="rspConvention">Se non specificato, restituisce l'oggetto di risposta di default</param>
        /// <returns></returns>
        public static SetcPipeOptions Forward<TWrap>(this SetcPipeOptions opts,
                ISetcPipeWriter destination,
                string convention,
                string rspConvention = "")
            => Forward<TWrap, TWrap>(opts, destination, convention, rspConvention);
    }
}
