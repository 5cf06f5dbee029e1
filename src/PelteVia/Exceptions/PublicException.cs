using System;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.Serialization;

namespace PelteVia.Exceptions;

/// <summary>
/// An exception that carries specific information to a client application (i.e. an out-of-process client)
/// <br/>so that it can safely report something about the error without compromising security informations.
/// </summary>
public class PublicException : Exception, IPublicException
{
    /// <summary>
    /// Gets the public data visible to clients.
    /// </summary>
    public IDictionary PublicData { get; } = new HybridDictionary();

    /// <summary>
    /// Initializes a new instance of the <see cref="PublicException"/> class.
    /// </summary>
    /// <param name="publicMessage">The public message to display to clients.</param>
    /// <param name="message">The private message not visible to clients.</param>
    /// <param name="innerException">The inner exception that caused the exception to be thrown, if any.</param>
    public PublicException(string publicMessage, string message, Exception? innerException = null) : base(message, innerException)
    {
        // Message stays private; only PublicMessage and PublicData are meant for clients.
        PublicMessage = publicMessage;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PublicException"/> class.
    /// </summary>
    /// <param name="message">The public message to display to clients.</param>
    /// <param name="innerException">The inner exception that caused the exception to be thrown, if any.</param>
    public PublicException(string message, Exception? innerException = null) : this(message, message, innerException)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PublicException"/> class, with a protected visibility to support derived exceptions.
    /// </summary>
    protected PublicException()
    {
        // Derived types without arguments expose the default base Message as the public message.
        PublicMessage = Message;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PublicException"/> class with serialized data.
    /// </summary>
    /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
    /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
    /// <exception cref="ArgumentNullException">The <paramref name="info"/> parameter is null.</exception>
    /// <exception cref="SerializationException">The class name is null or <see cref="Exception.HResult"/> is zero (0).</exception>
    protected PublicException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    /// <summary>
    /// Gets the public message.
    /// </summary>
    public string PublicMessage
    {
        // PublicMessage is not restored by the serialization constructor, so it is null after
        // deserialization unless a derived type sets it.
        get;
        // Init-only, so an object initializer can override the message set by a constructor.
        init;
    }
}
