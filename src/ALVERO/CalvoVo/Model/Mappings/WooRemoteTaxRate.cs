/*
 * Tax rate mapping that can be built from a class name alone, in which case Id is -1.
 */
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model.Mappings;

internal record WooRemoteTaxRate(int Id, string? Class) : BaseWooRemoteEntity(Id), IRemoteAliquota
{
    public string? Class { get; init; } = Class;

    public WooRemoteTaxRate(string @class) : this(-1, @class)
    {
    }

    /// <summary>
    /// Any Id of zero or less, such as that -1, makes the remote key the class name instead of the
    /// number.
    /// </summary>
    object IRemoteEntity.RemoteId => Id <= 0 ? Class! : Id;

    public override string ToString() => base.ToString();

    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append(nameof(Class)).Append(" = ").Append(Class);

        return true;
    }
}
