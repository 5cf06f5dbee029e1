/*
 * Classifies a session as client, server or local from its two server addresses, and builds
 * resource paths either under the installation root or as UNC paths on the server.
 */
using System.Linq;


using PelteVia.IO;

namespace EvoWorkhorse.Abstractions;

public static class EvoSessionExtensions
{
	public static bool IsClient(this IEvoSession evoSession)
		=> evoSession.EvoSrvAddress is { Length: > 0 };

	/// <summary>
	/// Client wins when both addresses are set, so server means only FbSrvAddress is non-empty.
	/// </summary>
	public static bool IsServer(this IEvoSession evoSession)
		=> IsClient(evoSession) == false && IsLocal(evoSession) == false;

	public static bool IsLocal(this IEvoSession evoSession)
		=> evoSession.FbSrvAddress is not { Length: > 0 };

	public static EvoNetworkType GetEvoInstallationType(this IEvoSession evoSession)
	{
		if (IsClient(evoSession))
			return EvoNetworkType.Client;

		if (!IsLocal(evoSession))
			return EvoNetworkType.Server;

		return EvoNetworkType.Local;
	}

	/// <summary>
	/// With EvoAz 3 and server address srv, ("Img", "a.png") gives \\srv\Az3Img\a.png; other first
	/// components, or no server address, give EvoRoot/Az3/Img/a.png-style paths.
	/// </summary>
	public static PathString GetAzPath(this IEvoSession evoSession, params string[] components)
	{
		if (evoSession.EvoSrvAddress is { Length: > 0 })
		{
			switch (components.FirstOrDefault())
			{
				case "Img":
					return GetUncPath("Img");
				case "Report":
					return GetUncPath("Report");
			}
		}

		var basePath = evoSession.EvoRoot / $"Az{evoSession.EvoAz}";

		return components.Aggregate(basePath,
			(current, component) => current / component);


		PathString GetUncPath(string suffix) =>
			evoSession.GetEvoUncPath(
				components.Skip(1).Prepend($"Az{evoSession.EvoAz}{suffix}")
			);
	}


	public static PathString GetResPath(this IEvoSession evoSession)
		=> evoSession.EvoSrvAddress is { Length: > 0 } ? evoSession.GetEvoUncPath("Az1Res") : evoSession.EvoRoot / "Res";

	/// <summary>
	/// Path.Join puts the \\server root first, then the remaining components, joined with the
	/// platform separator.
	/// </summary>
	private static PathString GetEvoUncPath(this IEvoSession evoSession, IEnumerable<string> components)
		=> (PathString)Path.Join([
			..components.Prepend(evoSession.EvoSrvAddress is { Length: > 0 } ? $@"\\{evoSession.EvoSrvAddress}" : @"\\localhost")
		]);

	private static PathString GetEvoUncPath(this IEvoSession evoSession, params string[] components) => evoSession.GetEvoUncPath((IEnumerable<string>)components);
}
