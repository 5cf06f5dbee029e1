/*
 * A remote Woo category that also records the local id it maps to and the time of its last update,
 * so it can be used as an IMappedRemoteCategoria.
 */
using System;
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model.Mappings;

public record WooMappedRemoteCategory
    : WooRemoteCategory
    , IMappedRemoteCategoria
{
    public WooMappedRemoteCategory(int id, int localId, DateTimeOffset lastUpdate)
        : base(id)
    {
        LocalId = localId;
        LastUpdate = lastUpdate;
    }
}
