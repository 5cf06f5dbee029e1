/*
 * Contract for an asynchronous boot step that also exposes database, machine and directory GUIDs.
 */
namespace ALVERO.Bootstrap;

using System;
using System.Threading;
using System.Threading.Tasks;

public interface IAlveroBootstrapper
{
    Task BootAsync(CancellationToken cancellationToken = default);

    Guid DatabaseGuid { get; }

    Guid MachineGuid { get; }

    Guid DirectoryGuid { get; }
}
