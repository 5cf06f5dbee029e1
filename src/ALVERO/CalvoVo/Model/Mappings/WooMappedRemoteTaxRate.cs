/*
 * A WooCommerce tax rate identified by its remote id and class, with the local tax rate id and
 * last update time of its link added.
 */
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model.Mappings;

internal record WooMappedRemoteTaxRate : WooRemoteTaxRate, IMappedRemoteAliquota
{
    public WooMappedRemoteTaxRate(int id, string @class, int localId, DateTimeOffset lastUpdate)
    : base(id, @class)
    {
        LocalId = localId;
        LastUpdate = lastUpdate;
    }

    public override string ToString()
    => base.ToString();
}
