/*
 * Holds a decimal that the shop may send as a JSON number or string, always writing it back as an
 * invariant-culture string.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model
{
	/// <summary>
	/// Routes every serialization of this type through the nested Converter, regardless of the
	/// serializer options in use.
	/// </summary>
	[JsonConverter(typeof(WooNumeric.Converter))]
	public readonly struct WooNumeric : IEquatable<WooNumeric>
	{
		public decimal Value { get; }
		
		public WooNumeric(decimal value) => this.Value = value;
		/// <summary>
		/// An empty string gives zero instead of failing, but any other text that is not a number
		/// in the given provider makes decimal.Parse throw.
		/// </summary>
		public WooNumeric(string fromString, IFormatProvider formatProvider) => this.Value = fromString is { Length: > 0 and var size } ? decimal.Parse(fromString, formatProvider) : decimal.Zero;
		public WooNumeric(string fromString) : this(fromString, CultureInfo.InvariantCulture) {}
		
		public static implicit operator WooNumeric(decimal value)
			=> new(value);
		
		public static implicit operator decimal?(WooNumeric wooNumeric)
			=> wooNumeric.Value;
		
		public string ToValue(IFormatProvider? formatProvider)
			=> this.Value.ToString(formatProvider);
		
		public override string ToString()
			=> this.Value.ToString(CultureInfo.InvariantCulture);
		
		/// <summary>
		/// A boxed decimal compares by value, so Equals((object)1.5m) on 1.50m is true because
		/// decimal equality ignores scale; other objects give false.
		/// </summary>
		public override bool Equals(object? obj) => obj switch {
			WooNumeric other => Equals(other),
			IEquatable<decimal> eq => eq.Equals(this.Value),
			_ => false
		};
		public bool Equals(WooNumeric other) => this.Value == other.Value;
		
		public override int GetHashCode() => this.Value.GetHashCode();
		
		public static bool operator ==(WooNumeric left, WooNumeric right) => left.Equals(right);
		public static bool operator !=(WooNumeric left, WooNumeric right) => !left.Equals(right);
		
		private sealed class Converter : JsonConverter<WooNumeric>
		{
			/// <summary>
			/// A JSON string goes through the invariant-culture string constructor, so "" reads as
			/// zero and "12.50" as 12.50; a number is read directly, and any other token throws.
			/// </summary>
			public override WooNumeric Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
				=> reader.TokenType switch {
					JsonTokenType.String => new(reader.GetString() ?? string.Empty),
					JsonTokenType.Number => new(reader.GetDecimal()),
					_ => throw new JsonException()
				};
			
			/// <summary>
			/// Decimal ToString keeps scale, so 12.50m is written as the string "12.50", not as a
			/// JSON number.
			/// </summary>
			public override void Write(Utf8JsonWriter writer, WooNumeric value, JsonSerializerOptions options)
				=> writer.WriteStringValue(value.ToString());
		}
	}
}
