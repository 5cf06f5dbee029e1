namespace ALVERO.CalvoVo.Model.Remote;

public interface IMappedRemoteEntity : IBaseEntity, IRemoteEntity
{
    /// <summary>
    ///     Istante in cui è stato effettuato un aggiornamento alla scheda di Evo.
    /// </summary>
    DateTimeOffset LastUpdate { get; }
    
    /// <summary>
    ///     Chiave locale CalvoVo.
    /// </summary>
    int LocalId { get; }

    /// <summary>
    /// False while no local record is linked (a negative LocalId).
    /// </summary>
    bool IsMapped => LocalId >= 0;

    #region Implementazioni tipizzate di IBaseEntity

    /// <summary>
    /// The snapshot time of a mapped entity is the moment the Evo record was last updated.
    /// </summary>
    DateTimeOffset IBaseEntity.SnapshottedAt => LastUpdate;

    object? IBaseEntity.Data => null;

    /// <summary>
    /// For example "Articolo L:12 -&gt; R:345": the local key is followed by the remote Id.
    /// </summary>
    string IBaseEntity.ToCompactString() => $"{GetType().Name} L:{LocalId} -> R:{Id}";

    #endregion
}
