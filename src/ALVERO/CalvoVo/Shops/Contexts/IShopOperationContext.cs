/*
 * Operation context that adds a progress controller and snapshots of remote aliquote and articoli,
 * both keyed by object. It also adds RunAsync overloads that run retryable actions, with or
 * without a result, and take an optional progress exception handler. DefaultExceptionHandler gives
 * the standard exception options.
 */
using ALVERO.UI.Elements.Progress;
using ALVERO.CalvoVo.Model.Remote;
using ALVERO.Resilience;
using ALVERO.UI.Resilience;

using PelteVia.Threading;

namespace ALVERO.CalvoVo.Shops.Contexts;

public interface IShopOperationContext : IShopContext
{
	IAlveroProgressController UI { get; }

	IReadOnlyDictionary<object, IRemoteAliquota> SnapshottedAliquote { get; }
	IReadOnlyDictionary<object, IRemoteArticolo> SnapshottedArticoli { get; }

	/// <summary>
	/// onException is optional.
	/// </summary>
	LibValueTask RunAsync(AlveroAsyncRetryAction action, AlveroAsyncProgressExceptionHandler? onException = null);
	LibValueTask<T> RunAsync<T>(AlveroAsyncRetryFunc<T> action, AlveroAsyncProgressExceptionHandler? onException = null);

	AlveroAsyncProgressExceptionOptions DefaultExceptionHandler { get; }
}
