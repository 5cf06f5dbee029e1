using System.Diagnostics;
using System.Text.Json;
using PelteVia.SeTC.IPC;
using PelteVia.SeTC;
using PelteVia.SeTC.IPC.Options;
using PelteVia.SeTC.Options;

namespace ALVERO.Tests;

/// <summary>
/// The built program started as its parent starts it (as stubs/EvoHost does): a child process talking
/// SeTC on its stdin/stdout, with this process's environment (the sample install of TestEvoRoot).
/// </summary>
internal sealed class TestAlvero : IAsyncDisposable
{
    public const string Boot = "ALVERO.Bootstrap.Internals.AlveroBootService.";
    public const string Backup = "ALVERO.Data.Backup.Internals.AlveroBackupService.";
    public const string Commerce = "ALVERO.CalvoVo.Internals.AlveroCommerceService.";
    public const string PreBoot = """{"preParams":{"evoPiva":"01234567890","evoLic":"LIC","fbUser":"SYSDBA","fbPswd":"masterkey","fbSysPswd":"masterkey"}}""";

    public readonly List<string> Callbacks = [];
    public readonly ParentProcessSetcPipe Pipe;

    public TestAlvero(params (string Name, string Value)[] environment)
    {
        _ = TestEvoRoot.Root;
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ALVERO.dll")]) { Environment = { ["LOGX"] = NewLogFile() } };
        foreach (var (name, value) in environment)
            start.Environment[name] = value;

        Pipe = new ParentProcessSetcPipe(new ParentProcessSetcPipeOptions(start, options => options
            .Map<JsonElement>(ctx =>
            {
                lock (Callbacks) Callbacks.Add(ctx.ReqPayload.Value.ToString()!);
                return Task.CompletedTask;
            }, "ALVERO.CalvoVo.Internals.AlveroCommerceCallbackService.OrdineWasUpserted")));
    }

    /// <summary>
    /// Sends a request with a JSON body; the reply's body, or <see langword="null"/> when it has none.
    /// </summary>
    public async Task<JsonElement?> SendAsync(string convention, string json = "{}")
        => (await Pipe.SendAsync(JsonDocument.Parse(json).RootElement, convention: convention))?.Value is JsonElement body ? body : null;

    public ValueTask DisposeAsync() => Pipe.DisposeAsync();

    /// <summary>
    /// A SQLite log of its own for each child, so that children never wait on each other's log.
    /// </summary>
    public static string NewLogFile() => Path.Combine(Path.GetTempPath(), $"alvero-test-{Guid.NewGuid():N}.logx");
}
