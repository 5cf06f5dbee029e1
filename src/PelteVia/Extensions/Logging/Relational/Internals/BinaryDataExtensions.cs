/*
 * Converts a binary payload into database parameter values: the data itself, or DBNull when a
 * nullable payload or its data is absent, and its kind as an integer, 0 when absent.
 */
using PelteVia.Extensions.Logging.Relational.Format;
using PelteVia.Linq;
using System;

namespace PelteVia.Extensions.Logging.Relational.Internals
{
	internal static class BinaryDataExtensions
	{
		public static object ToDbValue(this BinaryData binaryData) => binaryData.Data;
		public static object ToDbValue(this BinaryData? binaryData) => binaryData?.Data?.AsArray() ?? (object)DBNull.Value;

		public static int ToDbValueKind(this BinaryData binaryData) => (int)binaryData.DataKind;
		public static int ToDbValueKind(this BinaryData? binaryData) => binaryData is { } value ? (int)value.DataKind : 0;
	}
}
