/*
 * Wraps shop text as markup that is read from and written to JSON as an HTML string, with value
 * equality based on the wrapped markup.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ALVERO.CalvoVo.Model.Primitives;

namespace ALVERO.CalvoVo.Model
{
	[JsonConverter(typeof(WooHtmlString.JsonConverter))]
	public readonly partial struct WooHtmlString : System.IEquatable<WooHtmlString>
	{
		public MarkupString AsMarkupString { get; init; }
		
		public WooHtmlString(MarkupString AsMarkupString) => this.AsMarkupString = AsMarkupString;
		/// <summary>
		/// Strings are HTML by default, as the shop sends and takes them, so text given through the
		/// implicit string conversions is kept as markup.
		/// </summary>
		public WooHtmlString(string content, MarkupFormat format = MarkupFormat.Html) : this(new MarkupString(content, format)) {}
		
		/// <summary>
		/// Maps null to a null WooHtmlString? and any other string to HTML markup, as the attribute
		/// tells the nullability analysis.
		/// </summary>
		[return: NotNullIfNotNull("htmlString")]
		public static implicit operator WooHtmlString?(string? htmlString)
			=> htmlString is not null ? new(htmlString) : default;
		
		/// <summary>
		/// Chosen over the nullable overload when the target is a non-nullable WooHtmlString, so
		/// plain string assignments need no unwrapping.
		/// </summary>
		public static implicit operator WooHtmlString(string htmlString)
			=> new(htmlString);
	}
	public readonly partial struct WooHtmlString : System.IEquatable<WooHtmlString>
	{
		private sealed class JsonConverter : JsonConverter<WooHtmlString>
		{
			/// <summary>
			/// A JSON null gives a null string here and is rejected with JsonException; the text of
			/// any JSON string is kept as HTML markup.
			/// </summary>
			public override WooHtmlString Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
				=> reader.GetString() is {} str
					? new WooHtmlString(str)
					: throw new JsonException();
			
			/// <summary>
			/// Writes the HTML form, so a read-then-write round trip gives back the text received.
			/// </summary>
			public override void Write(Utf8JsonWriter writer, WooHtmlString value, JsonSerializerOptions options)
				=> writer.WriteStringValue(value.AsMarkupString.ToHtml());
		}
	}
	public readonly partial struct WooHtmlString
	{
		/// <summary>
		/// Two values are equal only when their markup is equal, so the same text held in different
		/// formats may not match.
		/// </summary>
		public bool Equals(WooHtmlString other)
			=> AsMarkupString.Equals(other.AsMarkupString);
		public override int GetHashCode()
			=> AsMarkupString.GetHashCode();
		
		public string ToHtml() => AsMarkupString.ToHtml();
		/// <summary>
		/// Returns the markup's own string form, while ToHtml returns the HTML the converter writes
		/// to JSON.
		/// </summary>
		public override string ToString() => AsMarkupString.ToString();
		
		private bool PrintMembers(StringBuilder builder) {
			builder.Append("AsMarkupString = ");
			builder.Append(AsMarkupString);
			return true;
		}
		public static bool operator !=(WooHtmlString left, WooHtmlString right) => !(left == right);
		public static bool operator ==(WooHtmlString left, WooHtmlString right) => left.Equals(right);
		public override bool Equals(object? obj) => obj is WooHtmlString other && this.Equals(other);
		
		public void Deconstruct(out MarkupString AsMarkupString) => AsMarkupString = this.AsMarkupString;
	}
}
