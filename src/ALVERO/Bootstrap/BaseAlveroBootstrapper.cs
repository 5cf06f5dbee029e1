/*
 * Runs a subclass-supplied boot step through an AsyncLazy until it succeeds once, with BootAsync
 * callers serialized by an async lock, and publishes the filled BootInfo for the Guid and path
 * properties to read. Those properties throw InvalidOperationException until a boot has completed.
 * A failed boot leaves them unset, and the next BootAsync call retries it.
 */
using EvoWorkhorse.Abstractions;
using PelteVia;
using PelteVia.IO;
using PelteVia.Runtime;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Nito.AsyncEx;

namespace ALVERO.Bootstrap;

/// <inheritdoc />
public abstract class BaseAlveroBootstrapper : IAlveroBootstrapper
{
	/// <summary>
	/// Holds the token of the latest BootAsync call, which BootAsyncCore reads, so OnBootAsync gets
	/// the token of the call that started the lazy task.
	/// </summary>
	private CancellationToken _ct;

	protected abstract ValueTask OnBootAsync(BootInfo bootInfo, CancellationToken cancellationToken);

	private readonly AsyncLazy<Empty> _bootTask;

	private BootInfo? _bootInfo;
	private BootInfo Result
	{
		// Compare-exchanging null with null is an atomic read of the field.
		get => Interlocked.CompareExchange(ref _bootInfo, null, null)
			?? throw new InvalidOperationException("Il bootstrap di ALVERO non è ancora stato completato.");
		set => Interlocked.Exchange(ref _bootInfo, value);
	}

	protected ILogger Log { get; }
	protected IEvoSession Session { get; }

	protected BaseAlveroBootstrapper(IEvoSession evoSession, ILogger? log = null)
	{
		Session = evoSession;
		Log = log ?? NullLogger.Instance;

		_bootTask = new AsyncLazy<Empty>(BootAsyncCore, AsyncLazyFlags.RetryOnFailure);
	}

	/// <summary>
	/// Namespace da cui è ricavato il GUID della macchina.
	/// </summary>
	protected static readonly Guid AlveroMachineNamespace = new("32DC70B2-FAA3-4A94-95CA-587F6D649126");

	/// <summary>
	/// Hashes the hardware id under a fixed namespace, so the same machine yields the same GUID on
	/// every run.
	/// </summary>
	public static Guid MachineGuid { get; } =
		DeterministicGuid.Create(AlveroMachineNamespace, XdkRuntime.GetHardwareId().ToByteArray(), DeterministicGuidVersion.Sha1);

	Guid IAlveroBootstrapper.MachineGuid => MachineGuid;
	public Guid DatabaseGuid => Result.DatabaseGuid;
	public Guid DirectoryGuid => Result.DirectoryGuid;
	public PathString EvoSrvRoot => Result.EvoSrvRoot;

	private readonly AsyncLock _bootLock = new();
	public async Task BootAsync(CancellationToken cancellationToken)
	{
		using var _ = await _bootLock.LockAsync(cancellationToken).ConfigureAwait(false);
		_ct = cancellationToken;
		await _bootTask.Task.ConfigureAwait(false);
	}

	private async Task<Empty> BootAsyncCore()
	{
		var info = new BootInfo();
		await OnBootAsync(info, _ct).ConfigureAwait(false);
		// The record copy detaches the published result from the instance that OnBootAsync filled,
		// so later changes to that instance do not reach the properties.
		Result = info with {};
		return default;
	}


	protected record BootInfo
	{
		public Guid DatabaseGuid		{ get; set; }
		public static Guid MachineGuid	=> BaseAlveroBootstrapper.MachineGuid;
		public Guid DirectoryGuid		{ get; set; }
		public PathString EvoSrvRoot	{ get; set; }
	}
}
