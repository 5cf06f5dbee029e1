/*
 * Key/value metadata entries serialized with System.Text.Json, with extension helpers that look
 * up, add-if-absent or overwrite an entry by key. With duplicate keys the lookup returns the last
 * match, while AddOrSet updates the first.
 */
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model
{
  public record WooMetaData(string Key, object Value)
  {
    [JsonInclude]
    public string Key { get; init; } = Key;

    [JsonInclude]
    public int? Id { get; init; }

    [JsonInclude]
    public object Value { get; set; } = Value;

    public const string EvoId = "it.evolution.Evo4.id";
    public const string EvoDbGuid = "it.evolution.Evo4.guid.db";
  }

  public static class WooProductMetadataExtensions
  {
    /// <summary>
    /// Keys compare by exact string equality; returns null when nothing matches or the sequence is
    /// empty.
    /// </summary>
    public static WooMetaData? GetValueOrDefault(this IEnumerable<WooMetaData> metadata, string key)
      => metadata.LastOrDefault(meta => meta.Key == key);

    /// <summary>
    /// Leaves the collection unchanged if any entry already has the key; a new entry gets no Id.
    /// </summary>
    public static bool TryAdd(this ICollection<WooMetaData> collection, string key, object value)
    {
      if (collection.Any(meta => meta.Key == key)) return false;
      collection.Add(new(key, value));
      return true;
    }

    // Restituisce il vecchio valore oppure NULL
    public static object? AddOrSet(this ICollection<WooMetaData> collection, string key, object value)
    {
      // Later entries with the same key keep their values.
      WooMetaData? meta = collection.FirstOrDefault(meta => meta.Key == key);
      if (meta is null)
      {
        collection.Add(new(key, value));
        return null;
      }
      else
      {
        object oldValue = meta.Value;
        meta.Value = value;
        return oldValue;
      }
    }
  }
}
