/*
 * A WooCommerce category identified by its remote id, with the local entity id and last update
 * time of its stored link added.
 */
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model.Mappings;

public record WooMappedRemoteCategory : WooRemoteCategory, IMappedRemoteCategoria
{
    public WooMappedRemoteCategory(int id, int localId, DateTimeOffset lastUpdate)
    : base(id)
    {
        LocalId = localId;
        LastUpdate = lastUpdate;
    }

    public override string ToString()
    => base.ToString();
}
