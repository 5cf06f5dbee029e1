/*
 * A remote Woo product that carries its local id and last update time, so it can be used as an
 * IMappedRemoteArticolo.
 */
using System;
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model.Mappings;

public record WooMappedRemoteProduct
    : WooRemoteProduct
    , IMappedRemoteArticolo
{
    public WooMappedRemoteProduct(int id, int localId,  DateTimeOffset lastUpdate)
        : base(id)
    {
        LocalId = localId;
        LastUpdate = lastUpdate;
    }
}
