/*
 * Keeps the hosting process and window id for concrete windows and exposes both through the
 * container interface, where the id becomes nullable.
 */
using ALVERO.UI.Hosting;
using ALVERO.UI.Hosting.Internals;
using PelteVia;

namespace ALVERO.UI.Elements.Internals;

internal abstract class BaseAlveroWindow : IAlveroWindow
{
    public AlveroUIProcess HostingProcess { get; }
    public uint Id { get; }

    protected BaseAlveroWindow(AlveroUIProcess hostingProcess, uint id)
    {
        HostingProcess = Guard.GetNotNull(hostingProcess);
        Id = id;
    }

    IAlveroUIProcess IAlveroWindowContainer.HostingProcess => this.HostingProcess;
    /// <summary>
    /// A window always reports its own id here, while AlveroUIProcess reports null, so a null id
    /// tells the process apart from its windows.
    /// </summary>
    uint? IAlveroWindowContainer.Id => this.Id;
}
