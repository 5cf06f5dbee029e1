/*
 * Drives the UI helper process through the services registered by AddAlveroCore. A module
 * initializer points AlveroUIBin at a shell script that runs the built AlveroUI helper and appends
 * its stderr to alvero-ui.log. Each test runs in a fresh service provider scope from WithUI and
 * uses a unique window title, so ShownBy can pick its own lines out of the shared log. The tests
 * cover the progress window, the retry dialog, the secret encoder and restarting a helper that
 * died.
 */
using System.Runtime.CompilerServices;
using ALVERO.Hosting;
using ALVERO.Resilience;
using ALVERO.Text;
using ALVERO.UI.Elements.Dialogs.Primitives;
using ALVERO.UI.Elements.Progress;
using ALVERO.UI.Hosting;
using ALVERO.UI.Hosting.Internals;
using ALVERO.UI.Resilience;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelteVia.SeTC;
using Xunit;

namespace ALVERO.Tests;

public class UITests
{
    // What the stand-in UI helper (stubs/AlveroUI) writes to its stderr.
    static readonly string Shown = Path.Combine(AppContext.BaseDirectory, "alvero-ui.log");

    // AlveroUIPipeOptions reads AlveroUIBin once: point it, before anything runs, at a script
    // that starts the built stand-in with its stderr going to Shown.
    [ModuleInitializer]
    internal static void PointAtStandIn()
    {
        // The same path swap as for PecServer: tests/ALVERO.Tests becomes stubs/AlveroUI.
        var bin = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "ALVERO.Tests"), Path.Combine("stubs", "AlveroUI")), "AlveroUI");
        var script = Path.Combine(AppContext.BaseDirectory, "alvero-ui.sh");
        // exec replaces the shell with the helper, and 2>> appends, so every helper started in the
        // run adds to the one log.
        File.WriteAllText(script, $"#!/bin/sh\nexec '{bin}' \"$@\" 2>>'{Shown}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The log is emptied once per run, when the module loads.
        File.WriteAllText(Shown, "");
        Environment.SetEnvironmentVariable("AlveroUIBin", script);
    }

    static async Task WithUI(Func<IServiceProvider, Task> test)
    {
        var services = new ServiceCollection();
        services.AddAlveroCore();
        await using var provider = services.BuildServiceProvider();
        await using var scope = provider.CreateAsyncScope();
        await test(scope.ServiceProvider);
    }

    /// <summary>
    /// Lines look like "[title] text", and the prefix is the title plus three characters. For
    /// example, "[ALVERO] -&gt; Cancel (Cancel)" with title ALVERO yields "-&gt; Cancel (Cancel)".
    /// </summary>
    static string[] ShownBy(string title) =>
        File.ReadAllLines(Shown).Where(l => l.StartsWith($"[{title}] ")).Select(l => l[(title.Length + 3)..]).ToArray();

    [Fact]
    public Task ProgressWindow_StartsHelper_AndShowsStatusAndLog() => WithUI(async services =>
    {
        var title = $"Pubblicazione {Guid.NewGuid():N}";
        await using (var window = await services.GetRequiredService<IAlveroUIProcess>().CreateProgressAsync(new AlveroProgressWindowOptions(title)))
        {
            window.Status = "Articoli";
            window.AppendMessage(LogLevel.Warning, "Articolo 7 senza prezzo");
        }
        // The window logs "Inizializzazione..." when it opens and "completato" when it is
        // disposed. In between it logs the status text and the message prefixed with its level.
        Assert.Equal(["Inizializzazione...", "Articoli", "Warning: Articolo 7 senza prezzo", "completato"], ShownBy(title));
    });

    [Fact]
    public Task RetryDialog_FromException_AnswersDefaultButton() => WithUI(async services =>
    {
        var title = $"Sincronizzazione {Guid.NewGuid():N}";
        await using var window = await services.GetRequiredService<IAlveroUIProcess>().CreateProgressAsync(new AlveroProgressWindowOptions(title));
        // Wraps a TimeoutException as attempt 1. The default handler shows the message with Retry
        // and Cancel, and the helper answers Cancel.
        var failure = new AlveroAsyncProgressFailedAttempt(new(new TimeoutException("Negozio non raggiungibile"), new AlveroAsyncRetryLock(), new AlveroAsyncRetryAttempt(1, 0)), window);

        Assert.Equal(AlveroDialogResult.Cancel, await AlveroAsyncProgressExceptionOptions.Default.ToExceptionHandler()(failure));
        Assert.Equal(["Negozio non raggiungibile", "Pulsanti: Retry, Cancel", "-> Cancel (Cancel)"], ShownBy("ALVERO"));
    });

    [Fact]
    public Task SecretEncoder_EncodesAndDecodesThroughHelper() => WithUI(async services =>
    {
        var encoder = services.GetRequiredService<IAlveroSecretEncoder>();
        var encoded = await encoder.EncodeAsync("seme", "password PEC");

        // Encoded text starts with "2$", and DecodeAsync takes what follows. Decoding with a
        // different seed must fail.
        Assert.StartsWith("2$", encoded);
        Assert.Equal("password PEC", await encoder.DecodeAsync("seme", encoded[2..]));
        await Assert.ThrowsAsync<SetcRequestFailedException>(() => encoder.DecodeAsync("altro", encoded[2..]).AsTask());
    });

    [Fact]
    public Task DeadHelper_IsRestartedOnNextCall_ForItsOwnWindows() => WithUI(async services =>
    {
        var ui = (AlveroUIProcess)services.GetRequiredService<IAlveroUIProcess>();
        var encoder = services.GetRequiredService<IAlveroSecretEncoder>();
        var encoded = await encoder.EncodeAsync("seme", "x");
        // A second provider is built and disposed in between; ui.Current must still be the first
        // provider's helper.
        await WithUI(other => Task.FromResult(other.GetRequiredService<IAlveroUIProcess>()));
        var first = ui.Current!.ChildProcess;
        var firstId = first.Id;
        // After the helper is killed, the next call must start a new process with a new id and
        // still decode with the same seed.
        first.Kill();
        await first.WaitForExitAsync();

        Assert.Equal("x", await encoder.DecodeAsync("seme", encoded[2..]));
        Assert.NotEqual(firstId, ui.Current!.ChildProcess.Id);
        var title = $"Conferma {Guid.NewGuid():N}";
        await using var dialog = await ((IAlveroUIProcess)ui).CreateDialogAsync(o => o.Title = title);
        // The Closing handler sets a confirmation prompt. The helper logs it as confirmed and the
        // dialog returns Ok.
        dialog.Closing += (_, e) => e.ConfirmationPrompt = "Chiudere?";
        Assert.Equal(AlveroDialogResult.Ok, await dialog.ShowAsync(default));
        Assert.Contains("Chiudere? -> confermato", ShownBy(title));
    });
}
