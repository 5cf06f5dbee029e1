using System.Diagnostics;

namespace ALVERO.Tests;

/// <summary>
/// The sample ERP install the program's environment points at: laid once per test run by
/// stubs/evo-root.sh (the stand-in ERP database on the local Firebird server, alias Az0Dati, and a
/// year database Az0Anno1).
/// </summary>
internal static class TestEvoRoot
{
    public static readonly string RepoRoot = FindRepoRoot();
    public static readonly string Root;

    static TestEvoRoot()
    {
        Root = Directory.CreateTempSubdirectory("alvero-root-").FullName;
        Run("bash", Path.Combine(RepoRoot, "stubs", "evo-root.sh"), Root, "1");
        Environment.SetEnvironmentVariable("EvoRoot", Root);
        Environment.SetEnvironmentVariable("EvoFbSrv", "127.0.0.1");
        Environment.SetEnvironmentVariable("EvoAz", "0");
    }

    public static void Run(string file, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{file} {string.Join(' ', args)}: {error.Result}");
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "ALVERO.sln")))
            dir = dir.Parent;
        return dir.FullName;
    }
}
