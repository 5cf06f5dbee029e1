/*
 * Captures a .NET exception as a serializable record of its type chain, message, stack trace,
 * source, help link, HResult, data, inner exception and full text, so it can cross a JSON boundary
 * and be rebuilt there. Throwable wraps a record so it can be thrown again, and implicit operators
 * convert in both directions. The logging overloads of Interpolate expose only a generated
 * reference and the exception's public parts.
 */
using PelteVia.Exceptions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using PelteVia.RPC.Json.Internals;
using Microsoft.Extensions.Logging;

namespace PelteVia.RPC.Json;

public sealed partial record JsonInterpolatedException
{
    /// <summary>
    /// Backing store for Data, read and written through Interlocked so each thread sees the
    /// reference whole.
    /// </summary>
    private IDictionary? _data;

    private JsonInterpolatedException(Exception ex)
    {
        if (ex == null) throw new ArgumentNullException(nameof(ex));

        ClassHierarchy = GetClassHierarchy(ex.GetType());
        Message = ex.Message;
        // Recurses through Interpolate, so the inner chain becomes nested records, and an inner
        // Throwable reuses the record it already wraps.
        InnerException = Interpolate(ex.InnerException);

        StackTrace = ex.StackTrace;
        Source = ex.Source;
        HelpLink = ex.HelpLink;
        HResult = ex.HResult;
        Data = ex.Data;

        // Keeps the exception's full ToString text, so ToString on this record reproduces what the
        // original printed, even after a JSON round trip.
        AsString = ex.ToString();
    }

    /// <summary>
    /// System.Text.Json calls this when reading; the optional parameters take their defaults when
    /// the writer left that property out.
    /// </summary>
    [JsonConstructor]
    public JsonInterpolatedException(
        IEnumerable<string> classHierarchy,
        string message,
        JsonInterpolatedException? innerException = null,
        string? stackTrace = null,
        string? source = null,
        string? helpLink = null,
        int hResult = default,
        IDictionary? data = null,
        string? asString = null
    )
    {
        ClassHierarchy = classHierarchy;
        Message = message;
        InnerException = innerException;

        StackTrace = stackTrace;
        Source = source;
        HelpLink = helpLink;
        HResult = hResult;
        Data = data;

        AsString = asString;
    }

    public IEnumerable<string> ClassHierarchy { get; init; }

    /// <summary>
    /// Not serialized; it is derived from ClassHierarchy and falls back to this record's own type
    /// name when the hierarchy is empty.
    /// </summary>
    [JsonIgnore]
    [IgnoreDataMember]
    public string? ClassName => GetClassName(ClassHierarchy) ?? GetType().Name;

    [JsonIgnore]
    [IgnoreDataMember]
    public string FullClassName => ClassHierarchy.FirstOrDefault() ?? GetType().FullName ?? GetType().ToString();

    public string Message { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StackTrace { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Source { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HelpLink { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int HResult { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IDictionary? Data
    {
        get => Interlocked.CompareExchange(ref _data, null, null);
        set => Interlocked.Exchange(ref _data, value);
    }

    /// <summary>
    /// Returns the current dictionary, or stores a new empty HybridDictionary and returns that, so
    /// Throwable.Data is never null.
    /// </summary>
    public IDictionary GetDataOrInitialize() => Data ?? (Data = new HybridDictionary());

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public JsonInterpolatedException? InnerException { get; init; }

    /// <summary>
    /// JsonInclude makes the serializer write and read this property even though its getter is
    /// private; here only ToString reads it.
    /// </summary>
    [JsonInclude]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AsString { private get; init; }

    /// <seealso cref="Exception.ToString"/>
    public override string ToString() => AsString ?? base.ToString();

    /// <summary>
    /// Null maps to null, a Throwable hands back the record it already wraps, and any other
    /// exception is captured field by field.
    /// </summary>
    [return: NotNullIfNotNull(nameof(ex))]
    public static JsonInterpolatedException? Interpolate(Exception? ex) => ex switch
    {
        null => default,
        Throwable throwable => throwable.AsJsonInterpolatedException(),
        _ => new JsonInterpolatedException(ex)
    };

    [return: NotNullIfNotNull(nameof(ex))]
    public static JsonInterpolatedException? Interpolate(ILogger logger, LogLevel logLevel, Exception? ex)
    {
        if(logger == null) throw new ArgumentNullException(nameof(logger));
        if(ex == null) return null;

        // Builds a reference made of E- followed by a hyphenated GUID and logs the full exception
        // under it at the given level, so a remote report can be matched to the local log.
        var riferimento = $"E-{Guid.NewGuid():D}";
        logger.Log(logLevel, ex, "Riferimento eccezione: " + riferimento);

        // The JsonRemoteException reaches the return type through the implicit operator from
        // Exception, so the record carries that class's hierarchy, its default message plus any
        // PublicMessage, the public data, no stack trace, and a text with only the message and
        // reference.
        return (JsonRemoteException) new(riferimento, ex as IPublicException);
    }

    [return: NotNullIfNotNull(nameof(ex))]
    public static JsonInterpolatedException? Interpolate(
        ILogger logger, Exception? ex,
        LogLevel logLevel = LogLevel.Error
    )
        => Interpolate(logger, logLevel, ex);

    public Throwable AsThrowable() => new(this);

    /// <summary>
    /// Lists full names from the given type up through its base types and stops before
    /// System.Exception, which is never included; for IOException the list is
    /// System.IO.IOException, then System.SystemException.
    /// </summary>
    private static IReadOnlyList<string> GetClassHierarchy(Type exType)
    {
        if(exType == null) return Array.Empty<string>();

        var hierarchy = new List<string>();
        do
        {
            hierarchy.Add(exType.FullName ?? exType.ToString());
            exType = exType.BaseType!;
        }
        while(exType != null && exType != typeof(Exception));

        return hierarchy;
    }

    private static string? GetClassName(IEnumerable<string>? classHierarchy)
    {
        if(classHierarchy == null) return default;

        string? assemblyQualifiedName = classHierarchy.FirstOrDefault();
        if(assemblyQualifiedName == null) return default;

        // Keeps the text after the last dot, so System.IO.IOException gives IOException.
        return assemblyQualifiedName.Split(".").LastOrDefault();
    }

    [return: NotNullIfNotNull(nameof(ex))]
    public static implicit operator JsonInterpolatedException?(Exception? ex) => Interpolate(ex);

    [return: NotNullIfNotNull(nameof(jex))]
    public static implicit operator Throwable?(JsonInterpolatedException? jex) => jex?.AsThrowable();

    [return: NotNullIfNotNull(nameof(jex))]
    public static implicit operator Exception?(JsonInterpolatedException? jex) => jex?.AsThrowable();

    private bool PrintMembers(StringBuilder builder)
    {
        // Printing recurses through the InnerException chain, so a very deep chain throws
        // InsufficientExecutionStackException here instead of overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("ClassHierarchy = ");
        builder.Append(ClassHierarchy);
        builder.Append(", ClassName = ");
        builder.Append(ClassName);
        builder.Append(", FullClassName = ");
        builder.Append(FullClassName);
        builder.Append(", Message = ");
        builder.Append(Message);
        builder.Append(", StackTrace = ");
        builder.Append(StackTrace);
        builder.Append(", Source = ");
        builder.Append(Source);
        builder.Append(", HelpLink = ");
        builder.Append(HelpLink);
        builder.Append(", HResult = ");
        builder.Append(HResult.ToString());
        builder.Append(", Data = ");
        builder.Append(Data);
        builder.Append(", InnerException = ");
        builder.Append(InnerException);
        builder.Append(", AsString = ");
        builder.Append(AsString);
        return true;
    }
}
