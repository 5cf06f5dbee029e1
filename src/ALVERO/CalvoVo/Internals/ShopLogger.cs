/*
 * Builds per-shop loggers and HAR capture file paths for shop operations. Logger categories are
 * the shop's runtime type full name plus its parameter Id, with an optional sub-category appended.
 * HAR files go under the session's "eCommerce" Az path and are named from the shop type, the Id, a
 * UTC timestamp and the calling member's name. CreateDebugHar returns a path only when the shop
 * parameters report debugging; otherwise it returns null.
 */
using EvoWorkhorse.Abstractions;
using ALVERO.CalvoVo.Shops;
using PelteVia.IO;
using Microsoft.Extensions.Logging;

using System.Runtime.CompilerServices;

using static ALVERO.CalvoVo.Data.Evo.Model.EvoShopParametersExtensions;
using static PelteVia.DateTimeExtensions;
using static EvoWorkhorse.Abstractions.EvoSessionExtensions;

namespace ALVERO.CalvoVo.Internals;

internal sealed class ShopLogger(IEvoSession evoSession, ILoggerFactory loggerFactory)
{
	private readonly IEvoSession _evoSession = evoSession;
	private readonly ILoggerFactory _loggerFactory = loggerFactory;

	public ILogger CreateLogger(RemoteShop shop, string? subCategory = null)
	{
		string category = $"{shop.GetType().FullName}[{shop.Parameters.Id}]";
		// Example: a shop of type Foo.Bar with Id 5 and subCategory "HttpClient" gives
		// "Foo.Bar[5].HttpClient". A null or empty subCategory gives just "Foo.Bar[5]".
		return _loggerFactory.CreateLogger(subCategory is { Length: > 0 } ? category + "." + subCategory : category);
	}

	public PathString CreateHar(RemoteShop shop, [CallerMemberName] string? operationName = null)
	{
		string now = DateTime.UtcNow.ToFileString('-', '_');

		// Uses the short type Name here, not FullName as the logger category does.
		string fileName = $"{shop.GetType().Name}[{shop.Parameters.Id}]_{now}_{operationName}.har";
		return _evoSession.GetAzPath("eCommerce") / fileName;
	}

	public PathString? CreateDebugHar(RemoteShop shop, [CallerMemberName] string? operationName = null) =>
		shop.Parameters.IsDebugging() ? CreateHar(shop, operationName) : (PathString?)null;
}
