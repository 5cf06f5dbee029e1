using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model.Primitives;

/// <summary>
///     Rappresenta una stringa compatta e un nominativo in lingua italiana che identificano un'entità Evo.
/// </summary>
/// <inheritdoc cref="Primitives" />
public struct EntityString(string compactNotation, string displayName)
{
    private string? _compactNotation = compactNotation;
    private string? _displayName     = displayName;
    private string? _cachedToStr     = null!;
    private string? _cachedToCompStr = null!;

    /// <summary>
    ///     Restituisce un valore memoizzato o (se necessario) ne crea e restituisce uno - nuovo - con base tipizzata da parametri di input.
    /// </summary>
    /// <remarks>
    ///     Per un membro del tipo <see cref="EntityString"/>, il campo/proprietà in cui conservare la memorizzazione va passata come parametro - è in questi termini un valore in verità poco piacevole, ma visto l'uso perlopiù interno è pago del porting per evitare la generazione dei valori ad ogni accesso.<br />
    ///     Il valore di ritorno è anch'esso memoizzato (mono-produzione se la cache è settata) - sia <see cref="ToCompactString"/> che <see cref="ToString"/> si appoggiano a questo metodo e non generano una nuova stringa ad ogni chiamata.
    /// </remarks>
    /// <inheritdoc cref="Primitives"/><br />
    /// <param name="entity">Entità Evo di cui svolgere una tipizzazione.</param>
    /// <param name="cache">Un campo (variabile, proprietà) in cui conservare il risultato di questa invocazione per le future richieste.</param>
    /// <param name="entityIdentifier">
    ///     Tipizzazione (o semi-tipizzazione) dell'originatore di questo metodo, identificativo utile per correlazioni in log.<br />
    ///     In caso tenterà richiesta di <see cref="IBaseEntity.Id"/> o <see cref="IRemoteEntity.RemoteId"/>, se l'entità locale reca un riferimento remoto valido e non di tipo inconsueto - sostituisce quella identificativa anche se il parametro è specificato.
    /// </param>
    /// <param name="entityType">
    ///     Se specificato, si viene a perdere <see cref="IBaseEntity"/>/taglio di Remoto per ottenere il nome reale dell'entità, e si adotterà quello.
    /// </param>
    /// <param name="entityCompactNotation">
    ///     Impone la generazione di uno specifico valore né alterando più le convenzioni o il carattere del metodo, ne potenzialmente aggirando le regole.<br />
    ///     Se specificato, <paramref name="entity"/> ne è derivabile al minimo.
    /// </param>
    /// <param name="entityDisplayName">Impone la generazione di un DisplayName; vedi <paramref name="entityCompactNotation"/>.</param>
    public static EntityString Get(object entity, ref EntityString cache, string? entityIdentifier = null, Type? entityType = null, string? entityCompactNotation = null, string? entityDisplayName = null) {
        // An atomic read of the cache. A non-null cached notation also makes the display name come
        // from the cache instead of being recomputed.
        var candidateCached = Interlocked.CompareExchange(ref cache._compactNotation, null, null);

        if (entityCompactNotation == null) {
            // The identifier is chosen in this order: the explicit argument, the cached notation,
            // IBaseEntity.Id, then IRemoteEntity.RemoteId; otherwise it is null.
            entityIdentifier ??= candidateCached ?? (entity is IBaseEntity ? ((IBaseEntity) entity).Id.ToString() : (entity is IRemoteEntity ? (entity as IRemoteEntity)?.RemoteId?.ToString() : null));

            // TrimEnd drops the trailing space when there is no identifier, giving "Categoria"
            // rather than "Categoria ". With one it gives "Articolo 42".
            entityCompactNotation = ((entityType ?? entity.GetType()).Name + ' ' + entityIdentifier).TrimEnd();
        }

        // Categories get their full parent path. Other localized entities get their name with
        // language fallback, and anything else gets null.
        entityDisplayName ??= candidateCached != null
            ? Interlocked.CompareExchange(ref cache._displayName, null, null)
            : entity switch {
                ICategoria cat =>
                    JoinNomeCategoria(cat),

                IBaseLocalizedEntity loc =>
                    loc.Nome!.GetValueOrFallback(),

                _ => null
            };

        // The cache is only read here; storing the result back into it is left to the caller.
        return new EntityString(entityCompactNotation, entityDisplayName!);
    }

    /// <summary>
    ///     Notazione chiave in formato (vedi nomeEntità <see cref="int"/>).<br />
    /// </summary>
    /// <remarks>
    ///     Non c'è da nasconderlo: lo scopo di questo metodo, e degli altri annessi, è per l'utilizzo in log di mostrare correlazioni rapide tra l'output e le altre informazioni Evo proiettate sull'app.
    /// </remarks>
    public string CompactNotation {
        // An unset notation reads as empty rather than null.
        get => _compactNotation ?? string.Empty;
        init => _compactNotation = value;
    }

    /// <summary>
    ///     Nome leggibile dell'entità Evo.
    /// </summary>
    public string DisplayName {
        get => _displayName!;
        init => _displayName = value;
    }

    public string ToCompactString() {
        // The value is cached lazily. Two threads may both build it, but they produce the same
        // text and the last write wins. Being a struct, copies taken before the first call keep
        // their own empty cache.
        var currValue = Interlocked.CompareExchange(ref _cachedToCompStr, null, null);
        if (currValue != null) return currValue;

        var newValue = $"[{_compactNotation}]";
        Interlocked.Exchange(ref _cachedToCompStr, newValue);

        return newValue;
    }

    /// <summary>
    ///     Dice <see cref="CompactNotation"/>, spazia, poi dice <see cref="DisplayName"/>.
    /// </summary>
    public override string ToString() {
        var currValue = Interlocked.CompareExchange(ref _cachedToStr, null, null);
        if (currValue != null) return currValue;

        var newValue = $"[{_compactNotation}] {_displayName}";
        Interlocked.Exchange(ref _cachedToStr, newValue);
        
        return newValue;
    }

    /// <summary>
    /// Recursion goes to the root first, so the output starts there, as in "Abbigliamento / Uomo".
    /// The depth matches the hierarchy depth.
    /// </summary>
    internal static string JoinNomeCategoria(ICategoria cat) => cat.Parent == null ? cat.Nome.GetValueOrFallback() : JoinNomeCategoria(cat.Parent) + " / " + cat.Nome.GetValueOrFallback();
}
