/*
 * Holds the Evo and Firebird settings for one session, read from environment variables in the
 * constructor. Unset and empty variables are treated alike, with a fallback for most values. The
 * user, password and registration values stay settable after construction. Their reads and writes
 * go through Interlocked so other threads see the current reference.
 */
using EvoWorkhorse.Abstractions;
using PelteVia.IO;

namespace ALVERO.Bootstrap;

internal class EvoSession : IEvoSession
{
    private static string? GetEnv(string varName)
    {
        var valueString = Environment.GetEnvironmentVariable(varName);
        return string.IsNullOrEmpty(valueString) ? null : valueString;
    }

    public EvoSession()
    {
        // Each value is taken from the environment, or falls back to the default shown here.
        _fbSrvUser = GetEnv(AlveroBootEnvConstants.EvoFbSrvUser) ?? "SYSDBA";
        _fbSrvPassword = GetEnv(AlveroBootEnvConstants.EvoFbSrvPassword) ?? "masterkey";
        _fbSrvSysPassword = GetEnv(AlveroBootEnvConstants.EvoFbSrvSysPassword);
        _evoPiva = string.Empty;

        // A missing value, or one that does not parse as 0–255, leaves the property at 0.
        EvoAz = byte.TryParse(GetEnv(AlveroBootEnvConstants.EvoAz), out var evoAz) ? evoAz : default;
        EvoAnno = byte.TryParse(GetEnv(AlveroBootEnvConstants.EvoAnno), out var evoAnno) ? evoAnno : default;

        // Backslashes at either end are removed, so "\\srv\" becomes "srv".
        EvoSrvAddress = GetEnv(AlveroBootEnvConstants.EvoSrv)?.Trim('\\') ?? string.Empty;
        
        // The variable name depends on process bitness. Without it, the embedded library under
        // EvoRoot/Fb/Fb25 or Fb25_64 is used.
        FbLib = GetEnv(EvoFbLib)
                ?? (string)(EvoRoot / "Fb" / Fb25DirName / "fbembed.dll");

        FbSrvAddress = GetEnv(AlveroBootEnvConstants.EvoFbSrv) ?? string.Empty;
    }

    /// <summary>
    /// Computed once per process. The root is the variable if set, else the executable's folder,
    /// else the current directory.
    /// </summary>
    public static PathString EvoRoot { get; }
        = (PathString)(GetEnv(AlveroBootEnvConstants.EvoRoot)
                       ?? Path.GetDirectoryName(Environment.ProcessPath)
                       ?? Directory.GetCurrentDirectory());

    PathString IEvoSession.EvoRoot => EvoRoot;

    private static readonly string EvoFbLib
        = Environment.Is64BitProcess
            ? AlveroBootEnvConstants.EvoFbLib64
            : AlveroBootEnvConstants.EvoFbLib32;

    private static readonly string Fb25DirName = Environment.Is64BitProcess
        ? "Fb25_64"
        : "Fb25";


    public byte EvoAz { get; }
    
    public byte EvoAnno { get; }

    public string EvoSrvAddress { get; }

    public string EvoPiva
    {
        // Comparing with and writing string.Empty changes nothing, so this call is only an atomic
        // read of the current reference.
        get => Interlocked.CompareExchange(ref _evoPiva, string.Empty, string.Empty);
        set => Interlocked.Exchange(ref _evoPiva, value);
    }
    
    private string _evoPiva;

    public string? EvoLicense
    {
        get
        {
            var value = Interlocked.CompareExchange(ref _evoLic, string.Empty, string.Empty);
            // An empty licence reads as null.
            return string.IsNullOrEmpty(value) ? null : value;
        }
        set => Interlocked.Exchange(ref _evoLic, value);
    }

    private string? _evoLic;

    public string FbLib { get; }

    public string FbSrvAddress { get; }

    public string FbSrvUser
    {
        get => Interlocked.CompareExchange(ref _fbSrvUser, string.Empty, string.Empty);
        set => Interlocked.Exchange(ref _fbSrvUser, value);
    }

    public string FbSrvPassword
    {
        get => Interlocked.CompareExchange(ref _fbSrvPassword, string.Empty, string.Empty);
        set => Interlocked.Exchange(ref _fbSrvPassword, value);
    }

    public string FbSrvSysPassword
    {
        // When no separate system password was set, the ordinary password is returned.
        get => Interlocked.CompareExchange(ref _fbSrvSysPassword, string.Empty, string.Empty)
               ?? FbSrvPassword;
        set => Interlocked.Exchange(ref _fbSrvSysPassword, value);
    }

    public bool IsDevMachine
    {
        get
        {
            // Re-read on every access: any value but "0" means true and "0" means false. If the
            // variable is unset, the answer depends on whether Evolution/Staff.ini exists under
            // common application data.
            var value = Environment.GetEnvironmentVariable("EvoDevMachine");
            return value is not null
                ? value != "0"
                : File.Exists((string)(new PathString(Environment.SpecialFolder.CommonApplicationData,
                                                      Environment.SpecialFolderOption.DoNotVerify)
                                       / "Evolution" / "Staff.ini"));
        }
    }

    private string _fbSrvUser;
    private string _fbSrvPassword;
    private string _fbSrvSysPassword;
}
