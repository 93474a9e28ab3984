/*
 * Tests SmtpResultMailer against a one-message SMTP listener on a loopback port chosen by the OS,
 * then checks the recipients it got and the decoded DATA. Each receive task is started before
 * Send, because Send is synchronous and waits on the server's replies. The last test covers the
 * IsConfigured rules and the success subject prefix.
 */
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using DalleVel.Core.Checks;
using DalleVel.Core.Models;

namespace DalleVel.Core.Tests;

public sealed class ResultMailTests
{
    private static AppSettings MailSettings(int port) => new()
    {
        UseResultEmail = true,
        SmtpHost = "127.0.0.1",
        SmtpPort = port,
        SmtpFrom = "checker@example.test",
        SmtpTo = "ops@example.test, web@example.test",
    };

    [Fact]
    public async Task Send_DeliversSubjectMarkerRecipientsAndStatusBody()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var settings = MailSettings(((IPEndPoint)server.LocalEndpoint).Port);
        // Not awaited yet: it waits at the accept while Send connects and talks to it.
        var received = ReceiveOneAsync(server, refuseRecipients: false);

        // The false flag gives the subject its failure marker, as the assertion on data shows.
        new SmtpResultMailer().Send(settings, "サイト表示確認ツール（DalleVel）", "STATUS=FAILED\r\nREASON=サイトa: HTTP 500\r\n", false);
        var (recipients, data) = await received;

        // The comma-separated recipient list is split and trimmed into one RCPT per address.
        Assert.Equal(["<ops@example.test>", "<web@example.test>"], recipients);
        Assert.Contains("★★【失敗】★★サイト表示確認ツール（DalleVel）", data);
        Assert.Contains("STATUS=FAILED\r\nREASON=サイトa: HTTP 500", data);
    }

    [Fact]
    public async Task Send_ThrowsWhenTheServerRefuses()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        // Every RCPT is answered with 550.
        var received = ReceiveOneAsync(server, refuseRecipients: true);

        // ThrowsAny also accepts subclasses such as SmtpFailedRecipientException.
        Assert.ThrowsAny<SmtpException>(() =>
            new SmtpResultMailer().Send(MailSettings(((IPEndPoint)server.LocalEndpoint).Port), "DalleVel", "STATUS=SUCCESS", true));
        // Awaited so the server task ends, on QUIT or on a closed connection, before the test
        // finishes.
        await received;
    }

    [Fact]
    public void IsConfigured_OnlyWhenMailIsOnAndTheSettingsAreComplete()
    {
        Assert.True(ResultMail.IsConfigured(MailSettings(587)));
        // UseResultEmail is left at its default of off, so complete SMTP fields alone are not
        // enough.
        Assert.False(ResultMail.IsConfigured(new AppSettings { SmtpHost = "smtp.example.test", SmtpFrom = "a@example.test", SmtpTo = "b@example.test" }));
        var noHost = MailSettings(587);
        noHost.SmtpHost = "";
        Assert.False(ResultMail.IsConfigured(noHost));
        Assert.Equal("【成功】DalleVel", ResultMail.Subject(true, "DalleVel"));
    }

    /// <summary>
    /// A minimal SMTP server for one message: returns the RCPT addresses and the DATA, with the
    /// subject's and body's UTF-8 encoded words and base64 decoded.
    /// </summary>
    private static async Task<(List<string> Recipients, string Data)> ReceiveOneAsync(TcpListener server, bool refuseRecipients)
    {
        using var client = await server.AcceptTcpClientAsync();
        // Only one connection is accepted; stopping the listener refuses any other.
        server.Stop();
        using var stream = client.GetStream();
        // ASCII is enough only because the client sends non-ASCII text encoded, which Decode
        // undoes.
        using var reader = new StreamReader(stream, Encoding.ASCII);
        // SMTP needs CRLF, and AutoFlush sends each reply at once; otherwise the client would wait
        // on a buffered reply.
        using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        var recipients = new List<string>();
        var data = new StringBuilder();
        await writer.WriteLineAsync("220 test");
        while (await reader.ReadLineAsync() is { } line)
        {
            // The verb is the first token split on space or colon, so "RCPT TO:<x>" gives RCPT and
            // "MAIL FROM:<x>" gives MAIL.
            var verb = line.Split(' ', ':')[0].ToUpperInvariant();
            if (verb == "RCPT" && refuseRecipients)
            {
                await writer.WriteLineAsync("550 no such user");
                continue;
            }
            // Keeps the text after the first colon, trimmed: "RCPT TO:<x>" records "<x>".
            if (verb == "RCPT") recipients.Add(line[(line.IndexOf(':') + 1)..].Trim());
            if (verb == "DATA")
            {
                await writer.WriteLineAsync("354 go on");
                while (await reader.ReadLineAsync() is { } body && body != ".") data.Append(body).Append("\r\n");
            }
            await writer.WriteLineAsync(verb == "QUIT" ? "221 bye" : "250 ok");
            if (verb == "QUIT") break;
        }
        return (recipients, Decode(data.ToString()));
    }

    private static string Decode(string message)
    {
        // Headers and body are split at the first blank line; a message without one is returned
        // unchanged.
        var split = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (split < 0) return message;
        // Each =?utf-8?B?…?= word and the whitespace after it becomes decoded text, so a subject
        // folded into several words is joined back together.
        var headers = System.Text.RegularExpressions.Regex.Replace(message[..split], @"=\?utf-8\?B\?([^?]*)\?=\s*",
            match => Encoding.UTF8.GetString(Convert.FromBase64String(match.Groups[1].Value)),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var body = message[(split + 4)..];
        if (headers.Contains("Content-Transfer-Encoding: base64", StringComparison.OrdinalIgnoreCase))
        {
            // Line breaks are removed first because the base64 body arrives wrapped over several
            // lines.
            body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\r\n", "")));
        }
        return headers + "\r\n\r\n" + body;
    }
}
