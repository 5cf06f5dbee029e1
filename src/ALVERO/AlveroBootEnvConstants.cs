/*
 * String constants for booting: a build version and a set of keys, each spelled exactly like its
 * own identifier.
 */
namespace ALVERO;

internal static class AlveroBootEnvConstants
{
    /// <summary>
    /// This is the only constant whose value differs from its name.
    /// </summary>
    public const string BuildVer = "0.7.5";

    public const string EvoAnno = "EvoAnno";
    public const string EvoAz = "EvoAz";
    public const string EvoRoot = "EvoRoot";
    public const string EvoSrv = "EvoSrv";

    public const string EvoFbLib32 = "EvoFbLib32";

    public const string EvoFbLib64 = "EvoFbLib64";

    public const string EvoFbSrv = "EvoFbSrv";

    public const string EvoFbSrvUser = "EvoFbSrvUser";

    public const string EvoFbSrvPassword = "EvoFbSrvPassword";

    public const string EvoFbSrvSysPassword = "EvoFbSrvSysPassword";
}
