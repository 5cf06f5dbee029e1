/*
 * Holds one order contact and address record read from JSON, and formats it into a display name
 * and a single street line.
 */
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model
{
  public sealed record WooOrderAnagrafica()
  {
    [JsonInclude]
    public string FirstName { get; init; } = null!;

    [JsonInclude]
    public string LastName { get; init; } = null!;

    [JsonInclude]
    public string Company { get; init; } = null!;

    [JsonInclude]
    [JsonPropertyName("address_1")]
    public string Address1 { get; init; } = null!;

    [JsonInclude]
    [JsonPropertyName("address_2")]
    public string Address2 { get; init; } = null!;

    [JsonInclude]
    public string City { get; init; } = null!;

    [JsonInclude]
    public string State { get; init; } = null!;

    [JsonInclude]
    public string Postcode { get; init; } = null!;

    [JsonInclude]
    public string Country { get; init; } = null!;

    [JsonInclude]
    public string Email { get; init; } = null!;

    [JsonInclude]
    public string Phone { get; init; } = null!;

    public string ToDenominazioneString()
    {
      // The "c/o" form needs all three parts non-empty, e.g. "Anna", "Bianchi", "Acme" gives "Anna
      // Bianchi, c/o Acme". With only Company set, the result is just the company. Otherwise the
      // company is dropped: "Anna", "", "Acme" gives "Anna".
      if (FirstName is { Length: >0 } && LastName is { Length: >0 } && Company is { Length: > 0 })
        return $"{FirstName} {LastName}, c/o {Company}";
      else if (string.IsNullOrEmpty(FirstName) && string.IsNullOrEmpty(LastName) && Company is { Length: > 0 })
        return Company;
      else
        return (FirstName + ' ' + LastName).Trim();
    }

    /// <summary>
    /// Null parts concatenate as empty, so Address1 "Via Roma 1" with a null Address2 gives "Via
    /// Roma 1".
    /// </summary>
    public string ToIndirizzoString()
    {
      return (Address1 + ' ' + Address2).Trim();
    }

    /// <summary>
    /// Every property is null here, and both formatting methods then return an empty string.
    /// </summary>
    public static readonly WooOrderAnagrafica Empty = new();
  }
}
