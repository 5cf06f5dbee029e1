/*
 * Base record for remotely fetched WooCommerce entities. It exposes a non-null int Id over the
 * base's nullable one, plus a link, a last-update time and a local id. Hashing uses Id alone, and
 * PrintMembers appends these fields after the base's output.
 */
using System.Text.Json.Serialization;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model.Mappings;

public abstract record BaseWooRemoteEntity : BaseWooEntity, IRemoteEntity
{
    /// <summary>
    /// Defaults to the UTC time of construction unless an initializer supplies another value.
    /// </summary>
    private readonly DateTimeOffset updated = DateTimeOffset.UtcNow;
    private readonly Uri? link;

    /// <summary>
    /// Passes null to the base, then sets Id through the init accessor below, which writes base.Id.
    /// </summary>
    protected BaseWooRemoteEntity(int id) : base(default(int?))
    {
        Id = id;
    }

    public new int Id
    {
        get => base.Id!.Value;
        init => base.Id = value;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Uri? Link
    {
        get => link;
        init => link = value;
    }

    [JsonIgnore]
    public DateTimeOffset LastUpdate
    {
        get => updated;
        init => updated = value;
    }

    /// <summary>
    /// Stays -1 unless set from inside the assembly.
    /// </summary>
    [JsonIgnore]
    public int LocalId { get; internal init; } = -1;

    object IRemoteEntity.RemoteId => Id;

    public override string ToString() => base.ToString();

    public virtual bool Equals(WooRemoteCategory? other)
        => other is not null && Id == other.Id;

    public override int GetHashCode() => Id;

    /// <inheritdoc />
    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Adds the separator only when the base printed members, so the output never starts with a
        // comma.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append(nameof(Id)).Append(" = ").Append(Id.ToString());
        builder.Append(", ");

        builder.Append(nameof(Link)).Append(" = ").Append(link);
        builder.Append(", ");

        builder.Append(nameof(LastUpdate)).Append(" = ").Append(LastUpdate.ToString());
        builder.Append(", ");

        builder.Append(nameof(LocalId)).Append(" = ").Append(LocalId.ToString());

        return true;
    }
}
