/*
 * Boot stage whose only work is to make the dependency container build the ChildProcessSetcPipe
 * before later stages run. It does nothing asynchronous.
 */
using PelteVia.SeTC.IPC;

using EvoWorkhorse.Abstractions.Bootstrap;

using Microsoft.Extensions.DependencyInjection;

namespace ALVERO.Bootstrap;

class AlveroIpcBootStage : IAlveroBootStage
{
    readonly IServiceProvider _serviceProvider;

    public AlveroIpcBootStage(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public Task BootAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked once, before resolving. GetRequiredService throws if the pipe
        // type is not registered, which stops the boot.
        cancellationToken.ThrowIfCancellationRequested();

        // Assicurati che le pipe di servizio siano pronte
        _serviceProvider.GetRequiredService<ChildProcessSetcPipe>();

        return Task.CompletedTask;
    }
}
