// Stand-in for the certified-mail (PEC) provider's SMTP server, not the real thing: serves the
// connection Evo2Sdi makes (MailKit SecureSocketOptions.Auto: TLS on connect at port 465, STARTTLS
// at any other port), requires AUTH PLAIN/LOGIN and stores each accepted message as an .eml file.
// Usage: PecServer [--port 465] --user U --password P --dir FOLDER
using System.Buffers;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

var opt = new Dictionary<string, string> { ["port"] = "465" };
for (int i = 0; i + 1 < args.Length; i += 2)
    opt[args[i].TrimStart('-')] = args[i + 1];
if (!opt.ContainsKey("user") || !opt.ContainsKey("password") || !opt.ContainsKey("dir"))
{
    Console.Error.WriteLine("usage: PecServer [--port 465] --user U --password P --dir FOLDER");
    return 2;
}
int port = int.Parse(opt["port"]);
string user = opt["user"], password = opt["password"], dir = Path.GetFullPath(opt["dir"]);
Directory.CreateDirectory(dir);

using var rsa = RSA.Create(2048);
var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddDnsName("localhost");
san.AddIpAddress(IPAddress.Loopback);
req.CertificateExtensions.Add(san.Build());
req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
// Self-signed for localhost, unlike a real provider's CA-issued certificate, so a client that
// checks trusted roots rejects it unless told to accept this one, whose SHA-256 hash is printed at
// start.
using var self = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var cert = X509CertificateLoader.LoadPkcs12(self.Export(X509ContentType.Pfx), null);

bool tlsOnConnect = port == 465;
var options = new SmtpServerOptionsBuilder()
    .ServerName("localhost")
    .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port))
        .IsSecure(tlsOnConnect)
        .Certificate(cert)
        .AuthenticationRequired(true)
        .AllowUnsecureAuthentication(false))
    .Build();
var services = new SmtpServer.ComponentModel.ServiceProvider();
services.Add(new DelegatingUserAuthenticator((u, p) => u == user && p == password));
services.Add(new EmlStore(dir));

using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
var server = new SmtpServer.SmtpServer(options, services);
var run = server.StartAsync(cts.Token);
Console.Error.WriteLine($"PecServer listening on 127.0.0.1:{port} ({(tlsOnConnect ? "TLS on connect" : "STARTTLS")}), SHA-256 {cert.GetCertHashString(HashAlgorithmName.SHA256)}, storing in {dir}");
try { await run; } catch (OperationCanceledException) { }
return 0;

class EmlStore(string dir) : MessageStore
{
    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        string path = Path.Combine(dir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.eml");
        await File.WriteAllBytesAsync(path, buffer.ToArray(), cancellationToken);
        Console.WriteLine($"accepted from {transaction.From.AsAddress()} to {string.Join(", ", transaction.To.Select(m => m.AsAddress()))}, {buffer.Length} bytes, user {context.Authentication.User}: {path}");
        // Messages are only stored here, while a PEC provider also sends the sender acceptance and
        // delivery receipts.
        return SmtpResponse.Ok;
    }
}
