using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using PelteVia.RPC.Json.Internals;

namespace PelteVia.RPC.Json;

public sealed partial record JsonInterpolatedException
{
    /// <summary>
    /// A Throwable is serialized as its record, so both share one JSON shape.
    /// </summary>
    [JsonConverter(typeof(JexThrowableConverter))]
    public class Throwable : Exception
    {
        private readonly JsonInterpolatedException _jex;

        /// <summary>
        /// The base message carries the short class name, e.g. "[ArgumentNullException] Value
        /// cannot be null.". The inner record becomes a Throwable through the implicit conversion.
        /// </summary>
        internal Throwable(JsonInterpolatedException jex) : base($"[{jex.ClassName}] {jex.Message}", jex.InnerException)
        {
            _jex = jex;
        }

        public new IEnumerable<string> ClassHierarchy => _jex.ClassHierarchy;

        /// <summary>
        /// Hides the base Message. Reading it through an Exception reference gives the prefixed
        /// text.
        /// </summary>
        public new string Message => _jex.Message;

        private new JsonInterpolatedException? InnerException => _jex.InnerException;

        public override string? StackTrace => _jex.StackTrace;

        public override string? Source => _jex.Source;

        public override string? HelpLink => _jex.HelpLink;

        public new int HResult => _jex.HResult;

        /// <summary>
        /// Never null: the dictionary is created on first access.
        /// </summary>
        public override IDictionary Data => _jex.GetDataOrInitialize();

        // Workaround: soluzione ai problemi di compatibilità tra il runtime di .NET 6 e .NET 7,
        // che provoca uno stack overflow in `ToString`, nel caso in cui è presente l'annotazione
        // all'override con fallback all'implementazione base.
        public override string ToString() => _jex.ToString() ?? string.Empty;

        public JsonInterpolatedException AsJsonInterpolatedException() => _jex;
    }
}
