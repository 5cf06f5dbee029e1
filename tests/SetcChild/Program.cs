// Child process for the IPC tests: serves Sum, a failing Boom and a Die that kills the process over
// its stdin/stdout, the way ALVERO's Program.cs serves its services; Callback asks the parent the
// convention it names.
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PelteVia.Extensions.Hosting;
using PelteVia.SeTC;
using PelteVia.SeTC.IPC;
using PelteVia.SeTC.Options;

var app = new AppBuilder(args);
app.AddSetcSink(ipc => ipc
    .Map<Sum, SumResult>((req, _) => Task.FromResult(new SumResult(req.Left + req.Right)))
    .Map<Boom, SumResult>((_, _) => Task.FromException<SumResult>(new InvalidOperationException("boom")))
    .Map<Die, SumResult>((_, _) => { System.Diagnostics.Process.GetCurrentProcess().Kill(); return Task.FromResult(new SumResult(0)); })
    .Map<Callback>((req, ct) => ChildProcessSetcPipe.Instance.SendAsync(req.Body, ct, req.Convention)));
using var host = app.Build();
host.Services.GetRequiredService<ChildProcessSetcPipe>();
host.Run();

public record Sum(int Left, int Right);
public record SumResult(int Total);
public record Boom;
public record Die;
public record Callback(string Convention, JsonElement Body);
