/*
 * Sends an outgoing message to the exchange system as a PEC email over an authenticated, encrypted
 * SMTP connection, and shows progress in a UI window. SendAsync builds a multipart MIME message
 * from the message body and its attachments. It then loops through ConnectAsync, AuthenticateAsync
 * and the send, and offers a retry dialog when a step fails. When the TLS handshake fails,
 * TlsRetryDialogAsync asks the user whether to proceed; accepting stores the server certificate's
 * SHA-256 hash in a static set, which TlsValidationCallback checks on every later handshake in the
 * process. Upload progress reaches the window through TransferProgress.
 */
using System.Diagnostics;
using System.Net.Mime;
using System.Net.Security;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ALVERO.Evo2SdI.PEC.Internals;
using ALVERO.Text;
using ALVERO.UI.Elements;
using ALVERO.UI.Elements.Dialogs;
using ALVERO.UI.Elements.Dialogs.Primitives;
using ALVERO.UI.Elements.Progress;
using ALVERO.UI.Exceptions;
using ALVERO.UI.Hosting;
using Microsoft.Extensions.Logging;
using MimeKit;
using PelteVia.Collections.Concurrent;
using PelteVia.IO;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using ALVERO.Evo2SdI.PEC.Exceptions;
using PelteVia;

namespace ALVERO.Evo2SdI.PEC;

/// <summary>
/// Sistema di interscambio via PEC.
/// </summary>
/// <remarks>
/// <para>
/// Le PEC dello Sdi non possono ricevere messaggi (vedere <a href="https://www.agenziaentrate.gov.it/portale/documents/20143/2625789/guida_spedire_ricevere_documenti_elettronici_sdi.pdf/5a31e11b-1910-1ec3-2223-aa6358d088d6?t=1624273716821">guida</a>).
/// </para>
/// </remarks>
public class Evo2Sdi
{
  /// <summary>
  /// Assigned once in the constructor; sdiParameters supplies the sender and recipient addresses,
  /// the SMTP host, port and user, and the password.
  /// </summary>
  private AlveroSdiParameters sdiParameters;
  private IAlveroUIProcess ui;
  private IAlveroSecretEncoder secretEncoder;
  private ILogger<Evo2Sdi> log;

  /// <inheritdoc cref="Evo2Sdi"/>
  public Evo2Sdi(
    AlveroSdiParameters sdiParameters,
    IAlveroUIProcess ui,
    IAlveroSecretEncoder secretEncoder,
    ILogger<Evo2Sdi> log)
  {
    this.sdiParameters = sdiParameters;
    this.ui = ui;
    this.secretEncoder = secretEncoder;
    this.log = log;
  }

  /// <summary>
  /// Invia un messaggio al sistema di interscambio.
  /// </summary>
  public async ValueTask SendAsync(IAlveroSdiOutMessage message, CancellationToken cancellationToken = default)
  {
    AlveroProgressWindowOptions progressOptions = new AlveroProgressWindowOptions("Invio documenti allo SdI");
    // The window is created before the try block, so a failure here leaves no window to report to
    // or dispose.
    IAlveroProgressWindow progress = await ui.CreateProgressAsync(progressOptions, cancellationToken);
    try
    {
      // Configura il messaggio da inviare
      using var smtp = new SmtpClient();
      using MimeMessage smtpMessage = new MimeMessage();
      // InternetAddress.Parse throws on a malformed address; the outer catch then reports it
      // through the progress window and rethrows.
      smtpMessage.From.Add(InternetAddress.Parse(sdiParameters.Email));
      smtpMessage.To.Add(InternetAddress.Parse(sdiParameters.EmailSdI));
      smtpMessage.Subject = message.Subject;
      MimeKit.Multipart body;
      // The multipart is also kept in body so the loop below can append attachments after the
      // plain-text part, which stays first.
      smtpMessage.Body = body = new MimeKit.Multipart()
      {
        new TextPart()
        {
          Text = message.Body,
          ContentType =
          {
            MediaType = "text",
            MediaSubtype = "plain",
            Charset = "utf-8"
          },
        }
      };
      foreach (AlveroSdiOutAttachment file in message.GetAttachments())
      {
        // A missing MIME type does not stop the send: the attachment goes out as
        // application/octet-stream and a warning is logged.
        string? mimeType = file.MimeType;
        if (mimeType is null)
        {
          mimeType = MediaTypeNames.Application.Octet;
          log.LogWarning("Non è possibile autodeterminare il tipo MIME per {attachmentName}, ripiego su {fallbackMimeType}", file.Name, mimeType);
        }
        // The content wraps file.ContentStream directly, so the stream is read while the message
        // is sent.
        MimePart attachment = new MimePart(mimeType)
        {
          IsAttachment = true,
          FileName = file.Name,
          Content = new MimeContent(file.ContentStream)
        };
        body.Add(attachment);
      }
      // Registered before the first connection, so every handshake in the retry loop, including
      // reconnections after the user accepts a certificate, passes through TlsValidationCallback.
      smtp.ServerCertificateValidationCallback += TlsValidationCallback;

      // Invia il messaggio
      while (true)
      {
        // ConnectAsync and AuthenticateAsync return early when the client is already connected or
        // authenticated, so a retry resumes at the step that failed; for example, after an
        // authentication failure the existing connection is reused.
        try
        {
          progress.Status = "Connessione al server SMTP/S del gestore PEC...";
          await ConnectAsync(smtp, progress, cancellationToken);
          progress.Status = "Connessione stabilita. Tentativo di accesso...";
          await AuthenticateAsync(smtp, cancellationToken);
          progress.Status = "Invio del messaggio PEC al sistema di interscambio (SdI)...";
          string? smtpReply = await smtp.SendAsync(FormatOptions.Default, smtpMessage, cancellationToken, new TransferProgress(progress));
          // Both branches end the send: an empty reply returns at once, while a non-empty reply is
          // logged and then leaves the loop through break.
          if (string.IsNullOrWhiteSpace(smtpReply))
          {
            log.LogInformation("Invio completato");
            return;
          }
          else if (smtpReply.Contains('\n'))
          {
            // A multi-line server reply starts on a new line in the log, so its lines stay
            // aligned.
            log.LogInformation("Invio completato: \n{smtpReply}", smtpReply);
          }
          else
          {
            log.LogInformation("Invio completato: {smtpReply}", smtpReply);
          }
          break;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not AlveroSmtpConnectException { Silent: true })
        {
          // The catch filter skips cancellation and silent connection exceptions, such as a
          // certificate the user already declined, so no second prompt appears. If
          // ToAlveroDialogOptions yields null, or the user picks anything other than Retry, the
          // exception is rethrown.
          AlveroDialogOptions? options = ex.ToAlveroDialogOptions(new AlveroExceptionData() { AllowRetry = true });
          if (options is not null
            && (await progress.ShowDialogAsync(options, cancellationToken)).Result is AlveroDialogResult.Retry)
          {
            // Restarts the loop with the same client and the same built message.
            continue;
          }
          else
          {
            throw;
          }
        }
      }
    }
    catch (Exception ex)
    {
      // Every failure that leaves the loop, cancellation included, is reported to the progress
      // window with the logger and then rethrown to the caller.
      AlveroFailureOptions failureOptions = new AlveroFailureOptions()
      {
        Interactive = false,
        Logger = log
      };
      await progress.ReportFailureAsync(ex, failureOptions, cancellationToken);
      throw;
    }
    finally
    {
      if (progress is not null)
        await progress.DisposeAsync();
    }
  }

  /// <summary>
  /// Connects once with SecureSocketOptions.Auto and rejects the session unless TLS or STARTTLS is
  /// active; every failure is wrapped in AlveroSmtpConnectException.
  /// </summary>
  private async ValueTask ConnectAsync(SmtpClient smtp, IAlveroProgressWindow progressWindow, CancellationToken cancellationToken)
  {
    try
    {
      // Lets a retry from SendAsync reuse a connection that is still open.
      if (smtp.IsConnected)
        return;

      // The host is assigned inside the ConnectAsync call, so it is non-null once an attempt has
      // started and can be attached to a handshake exception.
      string? host = null;
      while (true)
      {
        try
        {
          // With SecureSocketOptions.Auto, MailKit chooses between implicit TLS and STARTTLS. If
          // neither is active afterward, IsSecure is false and the session is rejected below.
          await smtp.ConnectAsync(host = sdiParameters.SmtpsHost, sdiParameters.SmtpsPort, SecureSocketOptions.Auto, cancellationToken);
          if (!smtp.IsSecure)
          {
            // Uses CancellationToken.None so the unencrypted session is closed even when the
            // caller has cancelled.
            await smtp.DisconnectAsync(false, CancellationToken.None);
            // The outer catch wraps this as a non-silent AlveroSmtpConnectException, so SendAsync
            // offers the retry dialog.
            throw new SecurityException("La connessione alla PEC deve avvenire mediante protocollo cifrato TLS o STARTTLS.");
          }
          return;
        }
        catch (SslHandshakeException ex)
        {
          // TlsRetryDialogAsync reads this entry and shows the host in the dialog text.
          if (host is not null)
            ex.Data["Host"] = sdiParameters.SmtpsHost;
          // This handler runs later in TlsRetryDialogAsync and replaces that dialog's main
          // instruction.
          ex.SetAlveroExceptionData(alveroEx =>
          {
            alveroEx.OnConfigureDialog += (_, options) =>
            {
              options.MainInstruction = "Problema con il certificato SMTP/S";
            };
          });
          // If the user accepts, the loop reconnects, and TlsValidationCallback now finds the
          // certificate hash. If the user declines, the rethrow reaches the outer catch and is
          // wrapped as silent.
          if (!await TlsRetryDialogAsync(ex, progressWindow, cancellationToken))
            throw;
        }
      }
    }
    catch (Exception ex)
    {
      // The dialog content is the inner exception's message when one exists.
      AlveroExceptionData alveroExceptionInfo = new AlveroExceptionData()
      {
        OnConfigureDialog = (exception, options) =>
        {
          options.MainInstruction = "Connessione SMTP/S non riuscita";
          if (exception.InnerException?.Message is string m)
          {
            options.Content = m;
          }
        }
      };
      // Silent is true only for handshake failures, which the user has already answered in the
      // certificate dialog.
      throw new AlveroSmtpConnectException(ex) { Silent = ex is SslHandshakeException }.SetAlveroExceptionData(alveroExceptionInfo);
    }
  }

  private async ValueTask AuthenticateAsync(SmtpClient smtp, CancellationToken cancellationToken)
  {
    if (smtp.IsAuthenticated)
      return;

    // The password is fetched through secretEncoder on every attempt that is not yet
    // authenticated, so a retry gets it again.
    string password = await sdiParameters.GetPasswordAsync(secretEncoder, cancellationToken);
    try
    {
      await smtp.AuthenticateAsync(sdiParameters.SmtpsUser, password, cancellationToken);
    }
    catch (Exception ex)
    {
      // Same dialog pattern as the connection wrapper, with an authentication-specific title.
      AlveroExceptionData alveroExceptionInfo = new AlveroExceptionData()
      {
        OnConfigureDialog = (exception, options) =>
        {
          options.MainInstruction = "Autenticazione SMTP/S non riuscita";
          if (exception.InnerException?.Message is string m)
          {
            options.Content = m;
          }
        }
      };
      throw new AlveroSmtpAuthException(ex).SetAlveroExceptionData(alveroExceptionInfo);
    }
  }

  /// <summary>
  /// Returns true only when the user picks Yes, after recording the certificate as authorized for
  /// the rest of the process.
  /// </summary>
  private async  ValueTask<bool> TlsRetryDialogAsync(SslHandshakeException tlsException, IAlveroProgressWindow progressWindow, CancellationToken cancellationToken)
  {
    const string text = "Non è stato possibile verificare il certificato del server PEC. Procedere comunque?";
    // When the Host entry is present, the host name is appended after a blank line, as in
    // "…comunque?", blank line, "Host: smtp.example".
    string mainContent = (tlsException.Data["Host"] is string host)
      ? $"{text}{Environment.NewLine}{Environment.NewLine}Host: {host}" : text;
    AlveroDialogOptions options = new AlveroDialogOptions()
    {
      MainIcon = AlveroDialogIcon.Warning,
      MainInstruction = "Problema con il certificato SSL/TLS",
      Content = new AlveroDialogMarkupSection(mainContent)
      {
        BottomLinks = [
          new AlveroDialogUrl("about:certificate", "Visualizza certificato")
        ]
      },
      FooterIcon = AlveroDialogIcon.Shield,
      FooterText = new AlveroDialogMarkupSection("Se si continua, verrà creata un'eccezione per questo specifico certificato fino al prossimo ri/avvio di Evolution."),
      Flags = { AlveroDialogFlag.CanBeMinimized },
      CommonButtons = { AlveroDialogCommonButton.Yes, AlveroDialogCommonButton.No },
      DefaultButton = AlveroDialogCommonButton.No
    };
    // Applies any dialog configuration attached to the exception, such as the title set in
    // ConnectAsync, after the defaults have been filled in.
    tlsException.TryGetExceptionData()?.OnConfigureDialog?.Invoke(tlsException, options);

    IAlveroDialog dlg = await progressWindow.CreateDialogAsync(options, cancellationToken);
    // For the about:certificate link, the handler exports the server certificate in DER form to a
    // randomly named .crt file in the temp folder. It opens the file with the shell's default
    // viewer, waits for the viewer to exit, and deletes the file. Any error is swallowed so the
    // dialog stays usable.
    async void eventHandler(object? sender, AlveroDialogHyperlinkEventArgs args)
    {
      if (!args.HRef.Equals("about:certificate", StringComparison.Ordinal))
        return;

      try
      {
        byte[] cert = tlsException.ServerCertificate.Export(X509ContentType.Cert);
        PathString tmpCertPath = new PathString(Path.GetTempPath(), Path.GetRandomFileName() + ".crt");
        await using (FileStream fs = new FileStream(tmpCertPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, cert.Length))
          await fs.WriteAsync(cert, cancellationToken);
      
        Process? certPropsProc = Process.Start(new ProcessStartInfo(tmpCertPath) { UseShellExecute = true });
        if (certPropsProc is null)
          return;
      
        try
        {
          await certPropsProc.WaitForExitAsync(CancellationToken.None); // NON passare il token di base, altrimenti da cancel non funziona
        }
        finally
        {
          // Runs after the viewer process exits, or after the wait throws.
          File.Delete(tmpCertPath);
        }
      }
      catch
      {
        // ignored
      }
    };
    // The handler is attached before ShowAsync so link clicks are handled while the dialog is
    // open.
    dlg.HyperlinkClicked += eventHandler;
    await dlg.ShowAsync(cancellationToken);
    // Any result other than Yes, including closing the dialog, counts as declining.
    if (dlg.Result is not AlveroDialogResult.Yes)
    {
      return false;
    }
    else
    {
      progressWindow.AppendMessage(LogLevel.Warning, "Validazione SSL/TLS non riuscita. L'utente ha scelto di proseguire comunque.");
      // The set is static, so the exception holds for all instances until the process ends.
      AuthorizedCerts.Add(tlsException.ServerCertificate.GetCertHashString(CertificateHashAlgo));
      return true;
    }
  }

  /// <summary>
  /// SHA-256 is used both when storing a hash and when checking one, so the strings compare equal.
  /// </summary>
  private static readonly HashAlgorithmName CertificateHashAlgo = HashAlgorithmName.SHA256;

  private static readonly ConcurrentSet<string> AuthorizedCerts = new ConcurrentSet<string>();

  /// <summary>
  /// Accepts a certificate with no policy errors. Otherwise it accepts when the server
  /// certificate's hash, or the hash of any certificate in its chain, is in AuthorizedCerts.
  /// </summary>
  private bool TlsValidationCallback(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
  {
    // Se non ci sono errori, ok
    if (errors is SslPolicyErrors.None)
      return true;

    // Controlla se il valore hash del certificato è tra quelli autorizzati
    // https://github.com/jstedfast/MailKit/issues/626#issuecomment-594702956
    if (certificate is not null)
    {
      string hash = certificate.GetCertHashString(CertificateHashAlgo);
      if (AuthorizedCerts.Contains(hash))
        return true;
    }

    // Controlla se il valore hash di uno dei certificati della catena è tra quelli autorizzati
    if (chain?.ChainElements is not { } elements)
      return false;

    // A match anywhere in the chain is enough; for example, an authorized intermediate certificate
    // accepts every leaf certificate it issued.
    foreach (X509ChainElement e in elements)
    {
      string hash = e.Certificate.GetCertHashString(CertificateHashAlgo);
      if (AuthorizedCerts.Contains(hash))
        return true;
    }

    return false;
  }

  /// <summary>
  /// Adapts MailKit's upload progress callbacks to the progress window.
  /// </summary>
  private class TransferProgress : ITransferProgress
  {
    private IAlveroProgressController progress;

    public TransferProgress(IAlveroProgressController progress)
    {
      this.progress = progress;
    }

    public void Report(long bytesTransferred, long totalSize)
    {
      // Produces a fraction rather than a percentage; for example, 512 bytes sent of 2048 gives
      // 0.25.
      progress.Percent = (float)bytesTransferred / totalSize;
    }

    /// <summary>
    /// Without a total size no fraction can be computed, so the window is left unchanged.
    /// </summary>
    public void Report(long bytesTransferred)
    {
    }
  }
}
