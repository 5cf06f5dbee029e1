/*
 * Ties the host's lifetime to the SeTC/IPC pipe with the calling process. On start it subscribes
 * to the pipe's static close event and stops the application when that event fires; on stop it
 * disposes the current pipe instance, if any.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PelteVia.SeTC.IPC.Hosting
{
	internal class HostedSetcSinkService : IHostedService
	{
		private readonly IHostApplicationLifetime _hal;
		private readonly ILogger<HostedSetcSinkService> _log;

		public HostedSetcSinkService(Lazy<ChildProcessSetcPipe> pipeSetup, IHostApplicationLifetime hal, ILogger<HostedSetcSinkService> log)
		{
			_hal = hal;
			_log = log;
		}


		public Task StartAsync(CancellationToken cancellationToken)
		{
			ChildProcessSetcPipe.PipeClosed += OnSetcPipeClose;
			// A pipe that closed before the host started raised its event before this handler was
			// added, so the host is stopped here instead.
			if (ChildProcessSetcPipe.TryGetInstance() is { IsClosed: true })
				OnSetcPipeClose(null, null!);
			return Task.CompletedTask;
		}
		public async Task StopAsync(CancellationToken cancellationToken)
		{
			// A null result means no pipe exists, so there is nothing to dispose.
			var pipe = ChildProcessSetcPipe.TryGetInstance();
			if (pipe is not null)
			{
				await pipe.DisposeAsync().ConfigureAwait(false);
			}
		}


		/// <summary>
		/// Both arguments are ignored, which is why StartAsync can pass null for them.
		/// </summary>
		private void OnSetcPipeClose(object? @as, SetcPipeCloseEventArgs e)
		{
			_log.LogWarning("Canale SeTC/IPC con il processo chiamante chiuso, l'applicazione verrà arrestata.");
			_hal.StopApplication();
		}
	}
}
