/*
 * A WooCommerce product identified by its remote id, with the local article id and last update
 * time of its stored link added.
 */
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model.Mappings;

public record WooMappedRemoteProduct : WooRemoteProduct, IMappedRemoteArticolo
{
    public WooMappedRemoteProduct(int id, int localId, DateTimeOffset lastUpdate)
    : base(id)
    {
        LocalId = localId;
        LastUpdate = lastUpdate;
    }

    public override string ToString()
    => base.ToString();
}
