using PelteVia.Reusability;
using PelteVia.Reusability.Specialized;

namespace PelteVia.Resilience;

public sealed partial class AsyncRetryContext
{
    public partial class Pool
    {
        /// <summary>
        ///     Inizializza un pool di <see cref="AsyncRetryContext"/>; senza <paramref name="initializer"/>
        ///     le istanze sono create vuote, legate al pool.
        /// </summary>
        public Pool(ReusableObjectPool? linkedPool = null,
            Func<SpecializedReusableObjectPool<AsyncRetryContext>, AsyncRetryContext>? initializer = null)
            : base(linkedPool, initializer ?? DefaultInitializer)
        {
        }
    }
}
