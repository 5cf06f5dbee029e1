using PelteVia.SeTC.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.SeTC.Options
{
    /// <summary>
    /// Estensioni per la configurazione di SeTC.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static partial class SetcPipeOptionsExtensions
    {
        /// <summary>
        /// Configura il Logging con l'indicazione del nome di categoria.
        /// </summary>
        /// <param name="opts"></param>
        /// <param name="logFactory"></param>
        /// <param name="categoryName"></param>
        /// <returns></returns>
        public static SetcPipeOptions AddLogging(this SetcPipeOptions opts, ILoggerFactory logFactory, string categoryName)
        {
            // Always replaces all three loggers, whatever was set before; TryAddLogging is the
            // variant that keeps existing ones.
            if (opts is null) 
                throw new ArgumentNullException(nameof(opts));

            if (logFactory == null) 
                throw new ArgumentNullException(nameof(logFactory));

            // A blank category falls back to the SetcPipe type name. Example: categoryName "App"
            // gives the categories "App", "App.inbound" and "App.outbound".
            if (string.IsNullOrWhiteSpace(categoryName))
                categoryName = typeof(SetcPipe).FullName 
                    ?? typeof(SetcPipe).ToString(); // fallback

            opts.Logger = logFactory.CreateLogger(categoryName);
            opts.InboundLogger = logFactory.CreateLogger(categoryName + ".inbound");
            opts.OutboundLogger = logFactory.CreateLogger(categoryName + ".outbound");
            return opts;
        }

        /// <summary>
        /// Se non è stato impostato in precedenza un <see cref="ILogger"/> attivo,
        /// imposta la categoria di registrazione degli eventi utilizzando la factory fornita.
        /// </summary>
        /// <param name="opts"></param>
        /// <param name="logFactory"></param>
        /// <param name="categoryName"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static SetcPipeOptions TryAddLogging(this SetcPipeOptions opts, ILoggerFactory logFactory, string categoryName, bool forceOverwrite = false)
        {
            // Unlike AddLogging, a null factory is not an error here: the options are returned
            // unchanged.
            if (opts is null)
                throw new ArgumentNullException(nameof(opts));

            if (logFactory == null)
                return opts;
            
            // Only the general Logger is checked: if it is still the NullLogger all three are
            // replaced, even when the inbound or outbound logger was set on its own.
            if (forceOverwrite || (opts.Logger == NullLogger.Instance))
                AddLogging(opts, logFactory, categoryName);
            //else<ha già dei logger attivi
            
            return opts;
        }

        /// <summary>
        /// Configura il Logging inferendo il nome di categoria dalla classe gestita <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="opts"></param>
        /// <param name="logFactory"></param>
        /// <returns></returns>
        public static SetcPipeOptions AddLogging<T>(this SetcPipeOptions opts, ILoggerFactory logFactory)
            => AddLogging(opts, logFactory, typeof(T).FullName ?? typeof(T).ToString());


        /// <summary>
        /// Se non è stato impostato in precedenza un <see cref="ILogger"/> attivo,
        /// imposta la categoria di registrazione degli eventi utilizzando la factory fornita,
        /// inferendo il nome di categoria dalla classe gestita <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="opts"></param>
        /// <param name="logFactory"></param>
        /// <returns></returns>
        public static SetcPipeOptions TryAddLogging<T>(this SetcPipeOptions opts, ILoggerFactory logFactory, bool forceOverwrite = false)
            => TryAddLogging(opts, logFactory, typeof(T).FullName ?? typeof(T).ToString(), forceOverwrite);

        /// <summary>
        /// Registra un mapping per risposta a richiesta.
        /// </summary>
        /// <param name="convention"></param>
        /// <param name="mapping"></param>
        public static SetcPipeOptions Map(
            this SetcPipeOptions opts,
            string? convention, 
            SetcMapping mapping)
        {
            if (opts is null) 
                throw new ArgumentNullException(nameof(opts));
            // SetcMapping is checked through its fields, so a default-valued mapping is rejected
            // like a null argument.
            if (mapping.Handler == null || mapping.ReqType == null)
                throw new ArgumentNullException(nameof(mapping));

            // "*" is stored as it is and is not validated. A null convention is derived from the
            // request type. Any other value is normalized, so different spellings of one
            // convention share a key.
            convention = convention switch
            {
                "*" => "*",
                null => SetcConvention.Get(mapping.ReqType),
                _ => SetcConvention.Validate(convention) //normalizzazione
            };

            // An existing mapping with the same convention is overwritten, not rejected, so the
            // last registration wins.
            opts.Mappings[convention] = mapping;
            return opts;
        }

        /// <summary>
        /// Registra un mapping per risposta a richiesta tipizzata. 
        /// L'handler fornisce solo l'albero delle operazioni in risposta alla richiesta.
        /// </summary>
        /// <typeparam name="TRequest">Tipo delle richieste gestite</typeparam>
        /// <param name="convention"></param>
        /// <param name="asyncHandler"></param>
        public static SetcPipeOptions Map<TRequest>(
            this SetcPipeOptions opts,
            Func<TRequest, CancellationToken, Task> asyncHandler,
            string? convention = null)
        {
            if (asyncHandler is null)
                throw new ArgumentNullException(nameof(asyncHandler));

            // The handler gets the payload already converted to TRequest; the response is not
            // changed unless the handler does so through other means.
            return Map<TRequest>(opts, ctx => asyncHandler(ctx.ReqPayload.As<TRequest>().Value, ctx.CancellationToken), convention);
        }

        /// <summary>
        /// Registra un mapping per risposta a richiesta tipizzata. 
        /// L'handler fornisce il contesto completo della richiesta e può 
        /// cambiare la risposta ad essa associata.
        /// </summary>
        /// <typeparam name="TRequest">Tipo delle richieste gestite</typeparam>
        /// <param name="convention"></param>
        /// <param name="asyncHandler"></param>
        public static SetcPipeOptions Map<TRequest>(
            this SetcPipeOptions opts,
            Func<ISetcMappingContext, Task> asyncHandler,
            string? convention = null)
        {
            if (asyncHandler is null)
                throw new ArgumentNullException(nameof(asyncHandler));

            var mapping = new SetcMapping(typeof(TRequest),
                ctx => asyncHandler(ctx));

            // A null convention becomes the default convention of TRequest here, so the null
            // branch of Map, which derives it from ReqType, is never taken on this path.
            Map(opts ?? throw new ArgumentNullException(nameof(opts)),
                convention ?? SetcConvention<TRequest>.Default, mapping);
            return opts;
        }

        /// <summary>
        /// Registra un mapping per risposta a richiesta tipizzata. 
        /// L'handler fornisce solo l'albero delle operazioni in risposta alla richiesta. 
        /// La risposta viene determinata implicitamente dal tipo restituito.
        /// </summary>
        /// <typeparam name="TRequest">Tipo delle richieste gestite</typeparam>
        /// <typeparam name="TResponse">Tipo delle risposte fornite</typeparam>
        /// <param name="convention"></param>
        /// <param name="asyncHandler"></param>
        public static SetcPipeOptions Map<TRequest, TResponse>(
            this SetcPipeOptions opts,
            Func<TRequest, CancellationToken, Task<TResponse>> asyncHandler, 
            string?convention = null,
            string?rspConvention = null)
        {
            if (asyncHandler is null)
                throw new ArgumentNullException(nameof(asyncHandler));

            return Map<TRequest,TResponse>(opts, ctx => asyncHandler(ctx.ReqPayload.As<TRequest>().Value, ctx.CancellationToken), convention, rspConvention);
        }

        /// <summary>
        /// Registra un mapping per risposta a richiesta tipizzata. 
        /// L'handler fornisce il contesto completo della richiesta. 
        /// La risposta viene determinata implicitamente dal tipo restituito.
        /// </summary>
        /// <typeparam name="TRequest">Tipo delle richieste gestite</typeparam>
        /// <typeparam name="TResponse">Tipo delle risposte fornite</typeparam>
        /// <param name="convention"></param>
        /// <param name="asyncHandler"></param>
        public static SetcPipeOptions Map<TRequest, TResponse>(
            this SetcPipeOptions opts,
            Func<ISetcMappingContext, Task<TResponse>> asyncHandler, 
            string? convention = null,
            string? rspConvention = null)
        {
            if (asyncHandler is null)
                throw new ArgumentNullException(nameof(asyncHandler));

            // The handler's result always overwrites RspPayload, wrapped with rspConvention; a
            // null rspConvention is passed on to SetcPayload as null.
            var mapping = new SetcMapping(typeof(TRequest),
                new Func<ISetcMappingContext, Task>(async context =>
                {
                    var rsp = await asyncHandler(context)
                        .ConfigureAwait(false);
                    context.RspPayload 
                        = new SetcPayload<TResponse>(rsp, rspConvention);
                })
            );

            Map(opts ?? throw new ArgumentNullException(nameof(opts)), 
                convention ?? SetcConvention<TRequest>.Default, mapping);
            return opts;
        }

        /// <summary>
        /// Registra un mapping per risposta a richiesta tipizzata.
        /// L'handler fornisce il contesto completo della richiesta.
        /// La risposta viene determinata implicitamente dal tipo restituito.
        /// </summary>
        /// <typeparam name="TRequest">Tipo delle richieste gestite</typeparam>
        /// <param name="convention"></param>
        /// <param name="rspContainerConvention">Convenzione del contenitore della risposta</param>
        /// <param name="asyncHandler"></param>
        public static SetcPipeOptions Map<TRequest>(
            this SetcPipeOptions opts,
            Func<ISetcMappingContext, Task<ISetcResponse>> asyncHandler,
            string? convention = null,
            string? rspContainerConvention = null)
            => Map<TRequest, ISetcResponse>(opts, asyncHandler, convention, rspContainerConvention);

        /// <summary>
        /// Registra un mapping per risposta a richiesta tipizzata.
        /// L'handler fornisce solo l'albero delle operazioni in risposta alla richiesta.
        /// La risposta viene determinata implicitamente dal tipo restituito.
        /// </summary>
        /// <typeparam name="TRequest">Tipo delle richieste gestite</typeparam>
        /// <param name="convention"></param>
        /// <param name="rspContainerConvention">Convenzione del contenitore della risposta</param>
        /// <param name="asyncHandler"></param>
        public static SetcPipeOptions Map<TRequest>(
            this SetcPipeOptions opts,
            Func<TRequest, CancellationToken, Task<ISetcResponse>> asyncHandler,
            string? convention = null,
            string? rspContainerConvention = null)
            => Map<TRequest, ISetcResponse>(opts, asyncHandler, convention, rspContainerConvention);

        /// <summary>
        /// Registra un mapping per risposta a richiesta tipizzata.
        /// L'handler fornisce il contesto completo della richiesta. 
        /// La risposta viene determinata implicitamente dal tipo restituito.
        /// </summary>
        /// <typeparam name="TRequest">Tipo delle richieste gestite</typeparam>
        /// <param name="convention"></param>
        /// <param name="rspContainerConvention">Convenzione del contenitore della risposta</param>
        /// <param name="asyncHandler"></param>
        public static SetcPipeOptions Map<TRequest, TResponse>(
            this SetcPipeOptions opts,
            Func<ISetcMappingContext, Task<ISetcResponse<TResponse>>> asyncHandler,
            string? convention = null,
            string? rspContainerConvention = null)
            => Map<TRequest, ISetcResponse<TResponse>>(opts, asyncHandler, convention, rspContainerConvention);

        /// <summary>
        /// Registra un mapping per risposta a richiesta tipizzata.
        /// L'handler fornisce solo l'albero delle operazioni in risposta alla richiesta. 
        /// La risposta viene determinata implicitamente dal tipo restituito.
        /// </summary>
        /// <typeparam name="TRequest">Tipo delle richieste gestite</typeparam>
        /// <param name="convention"></param>
        /// <param name="rspContainerConvention">Convenzione del contenitore della risposta</param>
        /// <param name="asyncHandler"></param>
        public static SetcPipeOptions Map<TRequest, TResponse>(
            this SetcPipeOptions opts,
            Func<TRequest, CancellationToken, Task<ISetcResponse<TResponse>>> asyncHandler,
            string? convention = null,
            string? rspContainerConvention = null)
            => Map<TRequest, ISetcResponse<TResponse>>(opts, asyncHandler, convention, rspContainerConvention);

        /// <summary>
        /// Registra un mapping per risposta a richiesta sulla base di un <see cref="ISetcMapper"/>.
        /// </summary>
        /// <param name="mapper"></param>
        /// <returns></returns>
        public static SetcPipeOptions Map(this SetcPipeOptions opts, ISetcMapper mapper)
        {
            if (opts is null)
                throw new ArgumentNullException(nameof(opts));
            if (mapper == null)
                throw new ArgumentNullException(nameof(mapper));

            // The mapper registers its mappings directly on opts; nothing is checked or undone if
            // it throws halfway through.
            mapper.Map(opts);
            return opts;
        }

        /// <summary>
        /// Registra un mapping sulla base di un <see cref="ISetcMapper"/> istanziato di default
        /// </summary>
        /// <typeparam name="TMapper"></typeparam>
        /// <returns></returns>
        public static SetcPipeOptions Map<TMapper>(this SetcPipeOptions opts)
            where TMapper : ISetcMapper, new()
            => Map(opts, new TMapper());
    }
}
