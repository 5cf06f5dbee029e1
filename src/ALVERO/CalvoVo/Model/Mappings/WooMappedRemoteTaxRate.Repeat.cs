/*
 * A remote tax rate, made from its id and class, that also carries a local id and last update time
 * so it can serve as IMappedRemoteAliquota.
 */
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model.Mappings;

internal record WooMappedRemoteTaxRate
    : WooRemoteTaxRate
    , IMappedRemoteAliquota
{
    public WooMappedRemoteTaxRate(int id, string @class, int localId, System.DateTimeOffset lastUpdate)
        : base(id, @class)
    {
        LocalId = localId;
        LastUpdate = lastUpdate;
    }
}
