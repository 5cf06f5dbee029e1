// A stand-in for the ERP desktop program, not the real thing: it starts the built ALVERO as its child
// over ALVERO's own ParentProcessSetcPipe (the child inherits this environment: Evo*, AlveroUIBin, LOG,
// LOGX...), sends each `<convention> <json body>` pair of its command line in turn, prints each reply as
// one line, prints each OrdineWasUpserted ALVERO sends (answering ok) and exits 1 when a reply failed
// (after sending the rest, so that what ALVERO does after a failure shows).
// Usage: EvoHost [ALVERO.dll or exe, else env AlveroBin] (<convention> <json body>)...
using System.Diagnostics;
using System.Text.Json;
using PelteVia.SeTC;
using PelteVia.SeTC.IPC;
using PelteVia.SeTC.IPC.Options;
using PelteVia.SeTC.Options;

const string OrdineWasUpserted = "ALVERO.CalvoVo.Internals.AlveroCommerceCallbackService.OrdineWasUpserted";
var first = args.Length % 2;
var bin = first == 1 ? args[0] : Environment.GetEnvironmentVariable("AlveroBin")
    ?? throw new ArgumentException("Uso: EvoHost [ALVERO.dll] (<convenzione> <json>)...");
var start = bin.EndsWith(".dll") ? new ProcessStartInfo("dotnet", [bin]) : new ProcessStartInfo(bin);

await using var alvero = new ParentProcessSetcPipe(new ParentProcessSetcPipeOptions(start, options => options
    .Map<JsonElement>(ctx =>
    {
        Console.WriteLine($"{OrdineWasUpserted} {ctx.ReqPayload.Value}");
        return Task.CompletedTask;
    }, OrdineWasUpserted)));

var exitCode = 0;
for (var i = first; i < args.Length; i += 2)
{
    try
    {
        var rsp = await alvero.SendAsync(JsonDocument.Parse(args[i + 1]).RootElement, convention: args[i]);
        Console.WriteLine(rsp is null ? "ok" : $"{rsp.Convention} {rsp.Value}");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"fail {ex.GetType().Name}: {ex.Message}");
        exitCode = 1;
    }
}
return exitCode;
