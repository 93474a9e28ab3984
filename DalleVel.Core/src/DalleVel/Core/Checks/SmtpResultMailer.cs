using System.Net;
using System.Net.Mail;
using System.Text;
using DalleVel.Core.Models;

namespace DalleVel.Core.Checks;

/// <summary>実行結果を設定の SMTP サーバーからメールで送る。</summary>
public sealed class SmtpResultMailer
{
    /// <summary>送れなかったときは例外を投げる。呼び出し側が通知とメールログにする。</summary>
    public void Send(AppSettings settings, string displayName, string body, bool success)
    {
        // The client and the message are both disposed when the method returns, so each call opens
        // and closes its own connection.
        using var client = new SmtpClient(settings.SmtpHost, settings.SmtpPort)
        {
            EnableSsl = settings.SmtpUseSsl,
            DeliveryMethod = SmtpDeliveryMethod.Network,
        };
        // With an empty user name no credentials are attached and the message is sent
        // unauthenticated.
        if (!string.IsNullOrEmpty(settings.SmtpUser))
        {
            client.Credentials = new NetworkCredential(settings.SmtpUser, settings.SmtpPassword);
        }

        using var message = new MailMessage
        {
            From = new MailAddress(settings.SmtpFrom),
            Subject = ResultMail.Subject(success, displayName),
            SubjectEncoding = Encoding.UTF8,
            Body = body,
            BodyEncoding = Encoding.UTF8,
        };
        // The address list may hold several recipients separated by commas.
        message.To.Add(settings.SmtpTo);
        // Send blocks until the server accepts the message; any failure surfaces here as an
        // exception.
        client.Send(message);
    }
}
