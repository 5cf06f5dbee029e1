/*
 * Concrete builder that returns an IHost; with no args it uses the process command-line arguments
 * and registers the default logging providers.
 */
using Microsoft.Extensions.Hosting;

namespace PelteVia.Extensions.Hosting;

public class AppBuilder : BaseAppBuilder, IAppBuilder<IHost>
{
    public AppBuilder(HostApplicationBuilderSettings settings) : base(settings) { }
    public AppBuilder(string[]? args = null) : base(args ?? GetCommandLineArgs(), true) { }
    public IHost Build() => BuildHost();
}
