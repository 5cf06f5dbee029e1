/*
 * Holds an image reference for JSON serialization, with settable field-backed properties and
 * equality keyed mainly on the source URI.
 */
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model;

public record WooImage(Uri Src)
{
    private int? _id;
    private string? _alt;
    private DateTimeOffset? _dateCreatedGmt;
    private DateTimeOffset? _dateModifiedGmt;
    private Uri _src = Src;
    private string? _name;

    [JsonInclude]
    public int? Id
    {
        get => _id;
        set => _id = value;
    }

    [JsonInclude]
    public string? Alt
    {
        get => _alt;
        set => _alt = value;
    }

    [JsonInclude]
    public DateTimeOffset? DateCreatedGmt
    {
        get => _dateCreatedGmt;
        set => _dateCreatedGmt = value;
    }

    [JsonInclude]
    public DateTimeOffset? DateModifiedGmt
    {
        get => _dateModifiedGmt;
        set => _dateModifiedGmt = value;
    }

    [JsonInclude]
    public Uri Src
    {
        get => _src;
        set => _src = value;
    }

    [JsonInclude]
    public string? Name
    {
        get => _name;
        set => _name = value;
    }

    public override string ToString()
    {
        return Src.ToString();
    }

    public virtual bool Equals(WooImage? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Id only blocks a match when both sides have one and they differ; Id 3 against null with
        // the same Src counts as equal.
        if (Id is { } a && other.Id is { } b && a != b) return false;
        return Src == other.Src;
    }

    public override int GetHashCode()
    {
        // A constant hash stays consistent with Equals, since equal images always share it, but
        // every image shares one bucket.
        return 1;
    }
}
