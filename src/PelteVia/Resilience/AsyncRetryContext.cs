using PelteVia.Reusability;
using PelteVia.Reusability.Events;
using PelteVia.Reusability.Specialized;

namespace PelteVia.Resilience;

/// <summary>
///     Rappresenta un contesto di ripetizione asincrona, che implementa l'interfaccia
///     <see cref="IRetryContext"/>.
/// </summary>
public sealed partial class AsyncRetryContext : IRetryContext, IDisposable, ISupportsReusabilityEvents
{
    /// <summary>
    /// Ties this instance to the pool it came from, so Dispose can hand it back.
    /// </summary>
    private ReusableObjectState<AsyncRetryContext> _reusableState;
    /// <summary>
    /// The struct is held as a field, not a local, so BeginAttempt and Abort change this shared
    /// counter rather than a copy.
    /// </summary>
    private RetryContext _core;

    internal AsyncRetryContext(IReusableObjectPool<AsyncRetryContext> pool)
    {
        _reusableState = new ReusableObjectState<AsyncRetryContext>(pool);
        _core = default;
    }

    /// <summary>
    ///     Ottiene un'istanza pronta all'uso di questa classe, riutilizzando se possibile un'istanza già presente in pool
    ///     della quale sia già stato invocato il metodo <see cref="Reset"/>.
    /// </summary>
    /// <param name="maxAttempts">Indica il numero massimo di tentativi che l'istanza
    /// da ottenere tramite <see cref="Pool.Acquire"/> ha a disposizione.</param>
    /// <param name="pool">Indica il pool da cui ottenere un'istanza pronta all'uso di questa classe.
    /// Se specificato <see langword="null"/>, viene utilizzato <see cref="Pool.Default"/>.</param>
    public static AsyncRetryContext Rent(uint? maxAttempts = default, IReusableObjectPool<AsyncRetryContext>? pool = null)
    {
        // The pool can hand back a used instance, so the limit is always set again here.
        var retryContext = (pool ?? Pool.Default).Acquire().Instance;
        retryContext.MaxAttempts = maxAttempts;

        return retryContext;
    }

    /// <inheritdoc />
    public uint? MaxAttempts
    {
        get => _core.MaxAttempts;
        // Replacing the whole struct also zeroes the attempt counter and clears any abort, because
        // RetryContext has init-only MaxAttempts.
        private set => _core = new RetryContext { MaxAttempts = value };
    }

    /// <inheritdoc/>
    public bool BeginAttempt(out uint attemptNumber)
        => _core.BeginAttempt(out attemptNumber);

    /// <inheritdoc/>
    public void Reset()
    {
        _core.Reset();
    }

    /// <inheritdoc/>
    public void Abort(bool throwException = true)
    {
        _core.Abort(throwException);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Returns the instance to its pool instead of releasing it; it must not be used after
        // Dispose.
        _reusableState.UnsetPoolAndReturn(this);
    }

    /// <inheritdoc/>
    void ISupportsReusabilityEvents.OnReusabilityEvent(IReusableObjectPool pool, ReusableObjectEventKind eventKind)
    {
        // The pool's Reset event also zeroes the attempts, so a rented instance starts from
        // attempt 1.
        _reusableState.OnReusabilityEvent(this, pool, eventKind);

        //? Whenever the resusability subsystem requests to reset the resources.
        if (eventKind is ReusableObjectEventKind.Reset)
            Reset();
    }

    /// <summary>
    ///     Rappresenta il pool contenente le istanze di <see cref="AsyncRetryContext"/>.
    /// </summary>
    public partial class Pool : SpecializedReusableObjectPool<AsyncRetryContext>
    {
        static AsyncRetryContext DefaultInitializer(SpecializedReusableObjectPool<AsyncRetryContext> pool)
            => new(pool);

        /// <summary>
        ///     Rappresenta l'istanza predefinita di questo pool.
        /// </summary>
        public new static readonly Pool Default = new(null, null);
    }
}
