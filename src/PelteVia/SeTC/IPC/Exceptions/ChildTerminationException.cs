/*
 * An exception that carries across the pipe the news that a child process ended because of an
 * error. Each instance keeps a JsonInterpolatedException snapshot of itself, built when it is
 * constructed. The nested converter writes that snapshot and, when reading, rebuilds an exception
 * whose inner exception is the snapshot's throwable form. The SetcConvention attribute binds the
 * type to a named system convention.
 */
using System;
using System.Text.Json.Serialization;
using System.Text.Json;

using PelteVia.Exceptions;
using PelteVia.RPC.Json;
using System.Diagnostics;

namespace PelteVia.SeTC.IPC.Exceptions;

[JsonConverter(typeof(Converter))]
[SetcConvention("setc.ipc.remoteException", SystemConvention = true)]
public sealed class ChildTerminationException : PublicException
{
    public JsonInterpolatedException AsInterpolatedException { get; }


    private ChildTerminationException(JsonInterpolatedException jex)
        : this(jex.Message, jex.AsThrowable())
    { }
    public ChildTerminationException(string publicMessage, string message, Exception innerException)
        : base(publicMessage, message, innerException)
    {
        AsInterpolatedException = JsonInterpolatedException.Interpolate(this);
    }
    /// <summary>
    /// The public message comes from the inner exception when it is an IPublicException; otherwise
    /// a default message names the current process and its id. The detailed message is the inner
    /// exception's Message.
    /// </summary>
    public ChildTerminationException(Exception innerException)
        : this((innerException as IPublicException)?.PublicMessage ?? GetDefaultPubMessage(), innerException.Message, innerException)
    { }
    /// <summary>
    /// One string serves as both the public and the detailed message.
    /// </summary>
    public ChildTerminationException(string publicMessage, Exception innerException)
        : this(publicMessage, publicMessage, innerException)
    { }


    internal static ChildTerminationException Deserialize(JsonInterpolatedException jex)
    {
        return new ChildTerminationException(jex);
    }

    private static string GetDefaultPubMessage()
    {
        var currentProcess = Process.GetCurrentProcess();

        return $"Il sotto-processo {currentProcess.ProcessName} (#{currentProcess.Id}) è stato terminato a causa di un errore.";
    }


    private sealed class Converter
        : JsonConverter<ChildTerminationException>
    {
        public override ChildTerminationException? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var jex = JsonSerializer.Deserialize<JsonInterpolatedException>(ref reader, options);

            // A JSON null yields null rather than an exception.
            return jex is null ? null : new(jex);
        }
        public override void Write(Utf8JsonWriter writer, ChildTerminationException value, JsonSerializerOptions options)
        {
            JsonSerializer.Serialize(writer, value.AsInterpolatedException, options);
        }
    }
}
