/*
 * Defines the exceptions raised around SeTC pipes and requests: a closed pipe, a protocol
 * violation, a failure reported by the remote node, and a request or response that no mapping
 * supports. The closed-pipe, remote and unsupported-request types override Source so that, when no
 * source has been set, it falls back to the Name of the pipe involved. Remote failures are rebuilt
 * from a SetcRemoteError, which supplies the message, the inner exception, the convention and the
 * text returned by ToString.
 */
using System;
using System.Runtime.Serialization;
using PelteVia.Exceptions;
using PelteVia.SeTC.Internals;


namespace PelteVia.SeTC
{
    public class SetcPipeClosedException : OperationCanceledException
    {
        protected const string DefaultMsg = "Il canale SeTC è stato chiuso.";

        /// <summary>
        /// Message and inner exception come from the pipe's CloseReason only when the pipe also
        /// implements ISetcPipe and has one set; otherwise DefaultMsg is used with no inner
        /// exception.
        /// </summary>
        public SetcPipeClosedException(ISetcPipeWriter originalPipe, ISetcRequest originalRequest = null)
            : base((originalPipe as ISetcPipe)?.CloseReason?.Message ?? DefaultMsg,
                  (originalPipe as ISetcPipe)?.CloseReason)
        {
            OriginalPipe = originalPipe;
            OriginalRequest = originalRequest;
        }
        
        public ISetcPipeWriter OriginalPipe { get; }
        public ISetcRequest OriginalRequest { get; }

        public override string Source
        {
            // Used while base Source is null or empty; with a null OriginalPipe it yields null.
            get => String.IsNullOrEmpty(base.Source) ? OriginalPipe?.Name : base.Source;
            set => base.Source = value;
        }
    }

    [Serializable]
    public class SetcProtocolViolationException : Exception
    {
        public SetcProtocolViolationException(string message, Exception innerException = null)
            : base(message, innerException)
        { }

        protected SetcProtocolViolationException(SerializationInfo serializationInfo,
                StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        { }
    }

    [Serializable]
    public class SetcRemoteException : Exception, IPublicException
    {
        private readonly ISetcPipeWriter _sender;
        private readonly SetcRemoteError _serializedData;

        protected const string DefaultMessage = "Richiesta SeTC fallita nel nodo di destinazione.";

        /// <summary>
        /// A null serializedData is accepted: the message becomes DefaultMessage, there is no inner
        /// exception, and Convention is null. Only the sender is required.
        /// </summary>
        public SetcRemoteException(ISetcPipeWriter sender, SetcRemoteError serializedData)
            : base(serializedData?.Message ?? DefaultMessage, serializedData?.Interpolated)
        {
            _sender = sender ?? throw new ArgumentNullException(nameof(sender));
            _serializedData = serializedData;
        }

        public string Convention => _serializedData?.Convention;

        /// <summary>
        /// Prefers the remote error's AsString text over the local exception text, then always
        /// appends the sending pipe's name on a new line.
        /// </summary>
        public override string ToString()
            => (_serializedData?.AsString ?? base.ToString()) + $"\n  Sollevata da: {_sender.Name}";

        /// <summary>
        /// Public consumers get the same Message and no extra data.
        /// </summary>
        string IPublicException.PublicMessage => Message;
        System.Collections.IDictionary IPublicException.PublicData => null;

        public override string Source
        {
            get => String.IsNullOrEmpty(base.Source) ? _sender.Name : base.Source;
            set => base.Source = value;
        }
    }

    [Serializable]
    public class SetcRequestFailedException : SetcRemoteException
    {
        /// <summary>
        /// The base constructor runs first, so a null sender throws before a null request is
        /// checked.
        /// </summary>
        public SetcRequestFailedException(ISetcPipeWriter sender, ISetcRequest originalRequest,
                SetcRemoteError exData) : base(sender, exData)
        {
            OriginalRequest = originalRequest
                    ?? throw new ArgumentNullException(nameof(originalRequest));
        }
        
        public ISetcRequest OriginalRequest { get; }
    }

    [Serializable]
    [SetcConvention("$UnsupportedRequest", SystemConvention=true)]
    public class SetcUnsupportedRequestException : Exception
    {
        private readonly ISetcPipeWriter _sender;

        /// <summary>
        /// When no message is given, one is built from reqConvention; OriginalRequest stays null
        /// with this constructor.
        /// </summary>
        public SetcUnsupportedRequestException(ISetcPipeWriter sender, string reqConvention,
                string message = null, Exception innerException = null)
            : base(message ?? $"Nessun mapper registrato per richieste di tipo {reqConvention}.",
                    innerException)
        {
            _sender = sender ?? throw new ArgumentNullException(nameof(sender));
            Convention = reqConvention;
        }

        /// <summary>
        /// A null request throws here, before chaining, because its ReqPayload.Convention is needed
        /// as the convention argument.
        /// </summary>
        public SetcUnsupportedRequestException(ISetcPipeWriter sender,
                ISetcRequest originalRequest, string message = null, Exception innerException = null)
            : this(sender, (originalRequest ?? throw new ArgumentNullException(nameof(originalRequest)))
                            .ReqPayload.Convention, message, innerException)
        {
            OriginalRequest = originalRequest;
        }
        
        public ISetcRequest OriginalRequest { get; }
        public string Convention { get; }

        public override string Source
        {
            get => String.IsNullOrEmpty(base.Source) ? _sender.Name : base.Source;
            set => base.Source = value;
        }
    }

    [Serializable]
    public class SetcUnsupportedResponseException : Exception
    {
        /// <summary>
        /// The message tolerates nulls: a missing expected convention prints "?", and a missing
        /// response prints "null".
        /// </summary>
        public SetcUnsupportedResponseException(ISetcRequest originalRequest, SetcPayload gotResponse)
            : base($"Risposta SeTC non supportata: attesa {originalRequest?.ExpectedResponseConvention ?? "?"}" +
                    $" ({originalRequest?.ExpectedResponseType}), ricevuta {gotResponse?.ToString() ?? "null"}.")
        {
            OriginalRequest = originalRequest;
            GotResponse = gotResponse;
        }

        protected SetcUnsupportedResponseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
        
        public ISetcRequest OriginalRequest { get; }
        public SetcPayload GotResponse { get; }

        public string ExpectedConvention => OriginalRequest.ExpectedResponseConvention;
        /// <summary>
        /// Null when no response payload was received.
        /// </summary>
        public string ReceivedConvention => GotResponse?.Convention;
    }
}
