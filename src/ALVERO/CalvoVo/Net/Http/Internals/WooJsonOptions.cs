/*
 * Supplies shared JSON settings for shop traffic: web defaults, snake-case names, nulls left out
 * when writing, and dates read and written as UTC.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Net.Http.Internals
{
	public static class WooJsonOptions
	{
		public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web) {
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
			PropertyNamingPolicy = WooJsonNamingPolicy.SnakeCase,
			IgnoreReadOnlyProperties = false,
			Converters = { new DateTimeGmtConverter(), new DateTimeOffsetGmtConverter() }
		};
		
		private sealed class DateTimeOffsetGmtConverter : JsonConverter<DateTimeOffset>
		{
			public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
			{
				// AssumeUniversal treats a value with no offset, like "2016-04-28T15:22:28", as
				// UTC; an empty or malformed string makes Parse throw FormatException.
				return DateTimeOffset.Parse(reader.GetString() ?? string.Empty, null, System.Globalization.DateTimeStyles.AssumeUniversal);
			}

			public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
			{
				// Always writes the UTC instant in round-trip form, for example
				// "2016-04-28T15:22:28.0000000Z", dropping any original offset.
				string formatted = value.UtcDateTime.ToString("O");
				writer.WriteStringValue(formatted);
			}
		}
		/// <summary>
		/// Both directions go through the DateTimeOffset converter via the same options, so reads
		/// return a UTC DateTime.
		/// </summary>
		private sealed class DateTimeGmtConverter : JsonConverter<DateTime>
		{
			//https://developer.woocommerce.com/2017/01/31/high-performance-date-time-data-in-the-woocommerce-rest-api/
			//
			// Category
			//		"date_created":"2016-04-28T10:22:28",
			//		"date_created_gmt":"2016-04-28T15:22:28",
			//		"date_modified":"2016-04-28T10:22:28",
			//		"date_modified_gmt":"2016-04-28T15:22:28",
			public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
				=> JsonSerializer.Deserialize<DateTimeOffset>(ref reader, options).UtcDateTime;

			/// <summary>
			/// A DateTime of Utc kind keeps its instant, while an unspecified or local kind is
			/// taken as local time before conversion to UTC.
			/// </summary>
			public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
				=> JsonSerializer.Serialize(writer, new DateTimeOffset(value), options);
		}
	}
}
