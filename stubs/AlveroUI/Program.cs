// A stand-in for the UI helper ALVERO.UI.exe (dialogs, progress windows, secrets), not the real one.
// It serves over stdin/stdout (ChildProcessSetcPipe) the conventions ALVERO sends to its UI helper and
// writes to stderr what each window would show. ShowDialogWnd answers the default button's result, or
// the result named by env AlveroUIDialogAnswer (e.g. Retry) when the dialog offers it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using ALVERO.UI.Elements.Dialogs.Primitives;
using Microsoft.Extensions.Logging;
using PelteVia.SeTC;
using PelteVia.SeTC.IPC;
using PelteVia.SeTC.Options;

const string Ui = "ALVERO.UI.Internals.";
var dialogs = new ConcurrentDictionary<uint, Dlg>();
var progress = new ConcurrentDictionary<uint, string>();
int lastId = 0;
// AlveroDialogCommonButton (Ok, Yes, No, Cancel, Retry, Close) → modal result
AlveroDialogResult[] common = [AlveroDialogResult.Ok, AlveroDialogResult.Yes, AlveroDialogResult.No,
    AlveroDialogResult.Cancel, AlveroDialogResult.Retry, AlveroDialogResult.Close];

void Err(string title, string text) => Console.Error.WriteLine($"[{title}] {text}");
Dlg DialogOf(uint id) => dialogs.TryGetValue(id, out var d) ? d : throw new ArgumentException($"Finestra #{id} sconosciuta.");
string ProgressOf(uint id) => progress.TryGetValue(id, out var t) ? t : throw new ArgumentException($"Finestra #{id} sconosciuta.");
Task Done(Action show) { show(); return Task.CompletedTask; }
byte[] Key(string key) => SHA256.HashData(Encoding.UTF8.GetBytes(key));

async Task<byte> ShowAsync(ShowDialogWnd req, CancellationToken ct)
{
    var d = DialogOf(req.WndId);
    Err(d.Title, d.MainInstruction);
    if (d.Content is { Length: > 0 }) Err(d.Title, d.Content);
    var offered = d.CommonButtons.Select(b => (Caption: ((AlveroDialogCommonButton)b).ToString(), Result: common[b], Button: (Btn?)null))
        .Concat(d.Buttons.Where(b => b.ModalResult.HasValue).Select(b => (b.Caption, Result: (AlveroDialogResult)b.ModalResult!.Value, Button: (Btn?)b)))
        .ToList();
    if (offered.Count == 0) offered.Add(("Ok", AlveroDialogResult.Ok, null));
    Err(d.Title, "Pulsanti: " + string.Join(", ", offered.Select(o => o.Caption)));
    var byDefault = d.CommonButtons.Contains(d.DefaultButton) ? common[d.DefaultButton] : offered[0].Result;
    Enum.TryParse(Environment.GetEnvironmentVariable("AlveroUIDialogAnswer"), true, out AlveroDialogResult wanted);
    var choice = offered.Find(o => o.Result == wanted) is { Caption: not null } c ? c : offered.First(o => o.Result == byDefault);
    var pipe = ChildProcessSetcPipe.Instance;
    if (choice.Button is { } btn)
        await pipe.SendAsync(new ButtonClicked(req.WndId, btn.EventId), ct, Ui + "AlveroUIDialogCallbackService.ButtonClicked");
    var prompt = await pipe.SendAsync<string>(new ClosingPrompt(req.WndId, (byte)choice.Result), ct, Ui + "AlveroUIDialogCallbackService.ClosingPrompt", "string");
    if (prompt is { Length: > 0 }) Err(d.Title, $"{prompt} -> confermato");
    Err(d.Title, $"-> {choice.Caption} ({choice.Result})");
    return (byte)choice.Result;
}

ChildProcessSetcPipe.InitOptions = new SetcPipeOptions()
    .Map<CreateDialogWnd, uint>((r, _) =>
    {
        var id = (uint)Interlocked.Increment(ref lastId);
        dialogs[id] = r.Options;
        return Task.FromResult(id);
    }, Ui + "AlveroUIDialogService.CreateDialogWnd", "uint32")
    .Map<UpdateDialogWnd>((r, _) =>
    {
        DialogOf(r.WndId);
        dialogs[r.WndId] = r.Options;
        return Task.CompletedTask;
    }, Ui + "AlveroUIDialogService.UpdateDialogWnd")
    .Map<ShowDialogWnd, byte>(ShowAsync, Ui + "AlveroUIDialogService.ShowDialogWnd", "uint8")
    .Map<FreeDialogWnd, bool>((r, _) => Task.FromResult(dialogs.TryRemove(r.WndId, out var _)), Ui + "AlveroUIDialogService.FreeDialogWnd", "bool")
    .Map<CreateProgressWnd, uint>((r, _) =>
    {
        var id = (uint)Interlocked.Increment(ref lastId);
        progress[id] = r.Options.Title;
        Err(r.Options.Title, r.Options.InitialStatus);
        return Task.FromResult(id);
    }, Ui + "AlveroUIProgressService.CreateProgressWnd", "uint32")
    .Map<SetProgressStatus>((r, _) => Done(() => Err(ProgressOf(r.WndId), r.Percent is { } p ? $"{r.Status} ({p:P0})" : r.Status)),
        Ui + "AlveroUIProgressService.SetProgressStatus")
    .Map<AddProgressLogEntry>((r, _) => Done(() => Err(ProgressOf(r.WndId), $"{(LogLevel)r.Entry.Severity}: {r.Entry.Caption}")),
        Ui + "AlveroUIProgressService.AddProgressLogEntry")
    .Map<FinalizeProgressWnd>((r, _) => Done(() => Err(progress.TryRemove(r.WndId, out var t) ? t : ProgressOf(r.WndId), "completato")),
        Ui + "AlveroUIProgressService.FinalizeProgressWnd")
    .Map<Encode, string>((r, _) =>
    {
        var plain = Encoding.UTF8.GetBytes(r.Plain);
        var b = new byte[28 + plain.Length];
        RandomNumberGenerator.Fill(b.AsSpan(0, 12));
        using var aes = new AesGcm(Key(r.Key), 16);
        aes.Encrypt(b.AsSpan(0, 12), plain, b.AsSpan(28), b.AsSpan(12, 16));
        return Task.FromResult("2$" + Convert.ToBase64String(b));
    }, Ui + "AlveroCryptService.Encode", "string")
    .Map<Decode, string>((r, _) =>
    {
        var b = Convert.FromBase64String(r.EncodedText);
        var plain = new byte[b.Length - 28];
        using var aes = new AesGcm(Key(r.Key), 16);
        aes.Decrypt(b.AsSpan(0, 12), b.AsSpan(28), b.AsSpan(12, 16), plain);
        return Task.FromResult(Encoding.UTF8.GetString(plain));
    }, Ui + "AlveroCryptService.Decode", "string");

await ChildProcessSetcPipe.Instance.WhenClosed();

record Btn(uint EventId, string Caption, byte? ModalResult);
record Dlg(List<Btn> Buttons, List<byte> CommonButtons, string Content, byte DefaultButton, string MainInstruction, string Title);
record CreateDialogWnd(Dlg Options);
record UpdateDialogWnd(uint WndId, Dlg Options);
record ShowDialogWnd(uint WndId, uint? ParentWndId);
record FreeDialogWnd(uint WndId);
record ButtonClicked(uint WndId, uint ButtonId);
record ClosingPrompt(uint WndId, byte ModalResult);
record ProgressOptions(string Title, string InitialStatus);
record CreateProgressWnd(ProgressOptions Options);
record SetProgressStatus(uint WndId, string Status, float? Percent);
record LogEntry(string Caption, byte Severity);
record AddProgressLogEntry(uint WndId, LogEntry Entry);
record FinalizeProgressWnd(uint WndId);
record Encode(string Key, string Plain);
record Decode(string Key, string EncodedText);
