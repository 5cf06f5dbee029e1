/*
 * Carries per-batch state for the writer thread: the current options, the open writer scope and a
 * reusable map that the configured serializer fills with key and binary data pairs.
 */
using PelteVia.Extensions.Logging.Relational.Data;
using PelteVia.Extensions.Logging.Relational.Format;
using PelteVia.Extensions.Logging.Relational.Options;
using System.Collections.Generic;

namespace PelteVia.Extensions.Logging.Relational.Internals
{
	internal sealed class RelationalLoggerTransaction
	{
		public RelationalLoggerOptions Options { get; set; }

		public LogDbWriterScope WriterScope { get; set; }

		public void AddSerializedData(string propertyKey, object? propertyValue) =>
			Options.Serializer.Serialize(Data, propertyKey, propertyValue);

		public Dictionary<string, BinaryData?> Data { get; } = new();
	}
}
