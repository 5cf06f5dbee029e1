/*
 * Each test gets its own instance. The constructor picks a free port, starts the PecServer process
 * with a fresh temp folder for received mail, and places a sample XML invoice in that folder.
 * Dispose kills the server, writes back the ini text read at construction and deletes the folder.
 * Tests rewrite the ini through WriteIni, send the Invia convention through TestAlvero, then look
 * at Sent for delivered mail and at Shown for what the UI helper displayed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MimeKit;
using PelteVia.SeTC;
using Xunit;

namespace ALVERO.Tests;

/// <summary>
/// SdI Invia through the built program, against the PEC server's stand-in (stubs/PecServer) on a free
/// port: the sample install's sdi.az0.ini points at it during each test. The UI stand-in answers Yes to
/// the dialog about the stand-in's self-signed certificate.
/// </summary>
[Collection(nameof(TestEvoRoot))]
public sealed class SdiTests : IDisposable
{
    const string Invia = "ALVERO.Evo2SdI.PEC.Internals.AlveroSdiService.Invia";
    /// <summary>
    /// Passed into the child's environment so that its dialogs are answered Yes.
    /// </summary>
    static readonly (string, string) Yes = ("AlveroUIDialogAnswer", "Yes");
    static readonly string Ini = Path.Combine(TestEvoRoot.Root, "Res", "sdi.az0.ini");
    /// <summary>
    /// Read at field initialization, before any test rewrites the file, so Dispose can put the
    /// sample ini back.
    /// </summary>
    readonly string original = File.ReadAllText(Ini);
    readonly string dir = Directory.CreateTempSubdirectory("alvero-pec-").FullName;
    readonly string xml;
    readonly int port;
    readonly Process server;

    public SdiTests()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // The PecServer binary is found by swapping tests/ALVERO.Tests for stubs/PecServer in this
        // test's output path, so both projects must build into parallel folders.
        var bin = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "ALVERO.Tests"), Path.Combine("stubs", "PecServer")), "PecServer");
        server = Process.Start(new ProcessStartInfo(bin, ["--port", $"{port}", "--user", "azienda@pec.example.it", "--password", "pec-password", "--dir", dir]) { RedirectStandardError = true })!;
        // Blocks until the server writes its first line to stderr; the tests connect only after
        // that.
        server.StandardError.ReadLine();
        File.WriteAllText(xml = Path.Combine(dir, "IT01234567890_00001.xml"), "<FatturaElettronica/>");
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
        File.WriteAllText(Ini, original);
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// The password is written as given. Port and SMTP point the program at the local server on the
    /// chosen port.
    /// </summary>
    void WriteIni(string password) => File.WriteAllText(Ini,
        $"[PECInvio]\nEmail=sdi01@pec.example.it\n[PECRicezione]\nEmail=azienda@pec.example.it\nLogin=azienda@pec.example.it\nPassword={password}\nPort={port}\nSMTP=127.0.0.1\n");

    /// <summary>
    /// The request body lists the attachment paths in order, and the tests expect the attachments
    /// to come out in the same order.
    /// </summary>
    static string Message(params string[] paths) => JsonSerializer.Serialize(new { pecMessage = new { subject = "Fattura 1", body = "In allegato la fattura.", attachmentPaths = paths } });

    /// <summary>
    /// Each message the server receives is an .eml file in dir, so the count of files is the count
    /// of messages sent.
    /// </summary>
    string[] Sent => Directory.GetFiles(dir, "*.eml");

    /// <summary>
    /// This is the log that UITests' module initializer points the UI helper's stderr at.
    /// </summary>
    static string[] Shown => File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "alvero-ui.log"));

    [Fact]
    public async Task Invia_SendsOneMessageToTheSdI_WithTheFilesAttached()
    {
        WriteIni("cGVjLXBhc3N3b3Jk");
        var p7m = Path.Combine(dir, "IT01234567890_00002.xml.p7m");
        // A few bytes under a .p7m name; the test only compares them back byte for byte and checks
        // their MIME type.
        File.WriteAllBytes(p7m, [0x30, 0x80, 6, 9, 42]);
        await using (var alvero = new TestAlvero(Yes))
        {
            Assert.Null(await alvero.SendAsync(Invia, Message(xml, p7m)));
            // On Linux /proc/<pid>/fd lists the child's open descriptors. None may point into dir,
            // so the attachment files must be closed once the request returns.
            Assert.DoesNotContain(Directory.GetFiles($"/proc/{alvero.Pipe.ChildProcess.Id}/fd"), fd => new FileInfo(fd).LinkTarget?.StartsWith(dir) == true);
        }

        var mail = MimeMessage.Load(Assert.Single(Sent));
        Assert.Equal("azienda@pec.example.it", mail.From.Mailboxes.Single().Address);
        Assert.Equal("sdi01@pec.example.it", mail.To.Mailboxes.Single().Address);
        Assert.Equal("In allegato la fattura.", mail.TextBody);
        // Each attachment must carry its file name and MIME type in order, and its decoded content
        // must equal the file on disk.
        Assert.Equal([(xml, "application/xml"), (p7m, "application/pkcs7-mime")], mail.Attachments.OfType<MimePart>().Select(a =>
        {
            var content = new MemoryStream();
            a.Content.DecodeTo(content);
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, a.FileName)), content.ToArray());
            return (Path.Combine(dir, a.FileName), a.ContentType.MimeType);
        }));
        Assert.Contains("[Invio documenti allo SdI] Invio del messaggio PEC al sistema di interscambio (SdI)...", Shown);
    }

    [Fact]
    public async Task Invia_WithAPlainBase64Password_StoresItEncoded_AndSendsWithIt()
    {
        WriteIni("cGVjLXBhc3N3b3Jk");
        // Two separate child starts: after the first, the Password line must already begin with
        // "2$", and the second start must still send, so Sent grows to i each time.
        for (var i = 1; i <= 2; i++)
        {
            await using (var alvero = new TestAlvero(Yes))
                Assert.Null(await alvero.SendAsync(Invia, Message(xml)));
            Assert.StartsWith("Password=2$", File.ReadAllLines(Ini).Single(l => l.StartsWith("Password=")));
            Assert.Equal(i, Sent.Length);
        }
    }

    [Fact]
    public async Task Invia_Failures_AreReplied_AndTheProgramKeepsServing()
    {
        // A password that the server rejects, to drive the authentication failure path.
        WriteIni(Convert.ToBase64String("wrong"u8));
        await using var alvero = new TestAlvero(Yes);

        var auth = await Assert.ThrowsAsync<SetcRequestFailedException>(() => alvero.SendAsync(Invia, Message(xml)));
        Assert.Contains("Autenticazione con il server SMTP/S non riuscita", auth.Message);
        // The authentication failure shows a Retry/Cancel dialog, and the helper's log records
        // Cancel as the answer.
        Assert.Contains("[ALVERO] Pulsanti: Retry, Cancel", Shown);
        Assert.Contains("[ALVERO] -> Cancel (Cancel)", Shown);
        // A missing attachment fails the request with the file's name in the message.
        var missing = await Assert.ThrowsAsync<SetcRequestFailedException>(() => alvero.SendAsync(Invia, Message(xml, Path.Combine(dir, "mancante.xml"))));
        Assert.Contains("Impossibile allegare `mancante.xml`", missing.Message);
        Assert.NotNull(await alvero.SendAsync("SetcRemoteConventionsReq"));
        // Neither failed request may have delivered mail.
        Assert.Empty(Sent);
    }
}
