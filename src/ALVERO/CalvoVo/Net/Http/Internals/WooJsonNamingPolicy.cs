/*
 * Converts PascalCase member names to lowercase names joined by a separator, giving the snake and
 * kebab styles used in shop JSON.
 */
using System;
using System.Text.Json;
using PelteVia.Reusability.Specialized;

namespace ALVERO.CalvoVo.Net.Http.Internals
{
	internal sealed class WooJsonNamingPolicy : JsonNamingPolicy
	{
		public char Separator { get; }
		
		public WooJsonNamingPolicy(char separator)
		{
			this.Separator = separator;
		}
		
		/// <summary>
		/// Each capital becomes lowercase with a separator before it unless first, so
		/// "DateModifiedGmt" gives "date_modified_gmt" and "ID" gives "i_d".
		/// </summary>
		public override string ConvertName(string name)
		{
			var span = name.AsSpan();
			using var builder = ReusableStringWriter.Rent();
			for (var i = 0; i < span.Length; ++i)
			{
				char c = span[i];
				if (!char.IsUpper(c)) { builder.Write(c); continue; }
				if (i > 0) builder.Write(Separator);
				builder.Write(char.ToLowerInvariant(c));
			}
			return builder.ToString();
		}
		
		public static readonly WooJsonNamingPolicy SnakeCase = new ('_');
		public static readonly WooJsonNamingPolicy KebabCase = new ('-');
	}
}
