/*
 * Reads shop settings from the "CalvoVo" configuration section of the shop parameters. The debug
 * flag defaults to false, the parallelism limit is derived from CPU-bound concurrency when unset,
 * and the retry delay defaults to thirty seconds.
 */
using PelteVia.Threading ;

using Microsoft.Extensions.Configuration;

namespace ALVERO.CalvoVo.Data.Evo.Model ;

public static class EvoShopParametersExtensions
{
    private const string CalvoVo = "CalvoVo" ;

    public static bool IsDebugging(this EvoShopParameters shopParameters)
        => shopParameters.GetConfiguration().GetSection(CalvoVo).GetValue<bool>("Debug", false) ;

    public static int GetMaxParallel(this EvoShopParameters shopParameters)
    {
        // Reading the value as nullable tells a missing key apart from an explicit value, so a
        // configured 0 is returned as is.
        var maxParallel = shopParameters.GetConfiguration().GetSection(CalvoVo).GetValue<int?>("MaxParallel") ;
        // Falls back to a third of CPU-bound concurrency, e.g. 12 gives 4, and at least 1.
        return maxParallel ?? Math.Max(1, TaskQueueWorkload.CpuBound.MaxConcurrency / 3) ;
    }

    public static TimeSpan GetRetryDelay(this EvoShopParameters shopParameters)
        => shopParameters.GetConfiguration().GetSection(CalvoVo).GetValue("RetryDelay", TimeSpan.FromSeconds(30)) ;
}
