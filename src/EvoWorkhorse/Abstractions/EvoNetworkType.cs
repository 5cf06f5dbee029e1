/*
 * Installation kinds a session is sorted into by GetEvoInstallationType.
 */
namespace EvoWorkhorse.Abstractions;

public enum EvoNetworkType
{
	Local,
	Client,
	Server
}
