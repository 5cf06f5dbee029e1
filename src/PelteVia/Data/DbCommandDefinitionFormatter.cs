/*
 * Serves as the provider for string.Format, so every placeholder goes through Format: a
 * DbParameter renders as its name, an IFormattable uses the placeholder's format under the current
 * culture, and null renders empty.
 */
using System;
using System.Data.Common;
using System.Globalization;

namespace PelteVia.Data;

internal class DbCommandDefinitionFormatter : ICustomFormatter, IFormatProvider
{
	public static readonly DbCommandDefinitionFormatter Instance = new();

	public object? GetFormat(Type? formatType) =>
		formatType == typeof(ICustomFormatter)
			? this
			: null;

	public string Format(string? format, object? arg, IFormatProvider? formatProvider) => arg switch
	{
		DbParameter param => param.ParameterName,
		IFormattable f => f.ToString(format, CultureInfo.CurrentCulture),
		_ => arg?.ToString() ?? string.Empty
	};
}
