using ALVERO.UI.Hosting.Internals;
using PelteVia.SeTC.IPC.Options;
using Microsoft.Extensions.DependencyInjection;

namespace ALVERO.UI.Hosting;

public static class AlveroAppBuilderExtensions
{
    /// <summary>
    /// Enables ALVERO UI features by adding the specified service or component to the service collection.
    /// </summary>
    public static ParentProcessSetcPipeOptions AddAlveroUIExtension(
        this IServiceCollection services, AlveroUIPipeOptionsDelegate? configure)
    {
        // With no delegate nothing is registered, but the shared pipe options are still returned.
        if (configure != null)
            services.AddSingleton(configure);

        return AlveroUIPipeOptions.Instance;
    }
}
