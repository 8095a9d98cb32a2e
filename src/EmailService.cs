using System.IO;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Recall;

/// <summary>Sending mail through the user's own account over SMTP (Gmail by default, with an
/// app password), and the saved settings for sending and for the inbox (IMAP).</summary>
public static class EmailService
{
    /// <summary>A picture shown inside the HTML body, referred to there as cid:ContentId.</summary>
    public sealed record InlineImage(string Path, string ContentId);

    public static EmailCfg LoadCfg(Store store) => new(
        store.GetSetting("email:from") ?? "",
        store.GetSetting("email:host") is { Length: > 0 } h ? h : "smtp.gmail.com",
        int.TryParse(store.GetSetting("email:port"), out var p) && p > 0 ? p : 587,
        store.GetSetting("email:name") ?? "",
        store.GetSetting("email:to") ?? "");

    public static void SaveCfg(Store store, EmailCfg cfg)
    {
        store.SetSetting("email:from", cfg.From);
        store.SetSetting("email:host", cfg.Host);
        store.SetSetting("email:port", cfg.Port.ToString());
        store.SetSetting("email:name", cfg.DisplayName);
        store.SetSetting("email:to", cfg.To);
        store.SetSetting("email:provider", cfg.Host.Contains("gmail", StringComparison.OrdinalIgnoreCase) ? "gmail" : "smtp");
    }

    public static string? GetAppPassword(Store store) => store.GetSetting("email:appPassword") is { Length: > 0 } pw ? pw : null;
    public static void SetAppPassword(Store store, string pw) => store.SetSetting("email:appPassword", pw.Replace(" ", ""));

    /// <summary>An account to send from and its password are both saved.</summary>
    public static bool IsConfigured(Store store) =>
        !string.IsNullOrWhiteSpace(store.GetSetting("email:from")) && GetAppPassword(store) != null;

    public static ImapCfg LoadImap(Store store) => new(
        store.GetSetting("imap:enabled") == "1",
        store.GetSetting("imap:host") is { Length: > 0 } h ? h : "imap.gmail.com",
        int.TryParse(store.GetSetting("imap:port"), out var p) && p > 0 ? p : 993,
        store.GetSetting("imap:folder") is { Length: > 0 } f ? f : "TotalRecall",
        int.TryParse(store.GetSetting("imap:pollSec"), out var s) && s > 0 ? s : 60,
        store.GetSetting("imap:markSeen") != "0");

    public static void SaveImap(Store store, ImapCfg c)
    {
        store.SetSetting("imap:enabled", c.Enabled ? "1" : "0");
        store.SetSetting("imap:host", c.Host);
        store.SetSetting("imap:port", c.Port.ToString());
        store.SetSetting("imap:folder", c.Folder);
        store.SetSetting("imap:pollSec", c.PollSec.ToString());
        store.SetSetting("imap:markSeen", c.MarkSeen ? "1" : "0");
    }

    /// <summary>The message as MIME: plain and HTML bodies, inline pictures, attachments (each
    /// under the name attachAs gives it, else its file name).</summary>
    public static MimeMessage Build(EmailCfg cfg, string to, string subject, string plain, string? html,
        IEnumerable<InlineImage> inlines, IEnumerable<string> attachments, IReadOnlyDictionary<string, string>? attachAs)
    {
        var msg = new MimeMessage();
        msg.From.Add(new MailboxAddress(cfg.DisplayName.Length > 0 ? cfg.DisplayName : cfg.From, cfg.From));
        foreach (var addr in to.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            msg.To.Add(MailboxAddress.Parse(addr));
        msg.Subject = subject ?? "";
        var body = new BodyBuilder { TextBody = plain, HtmlBody = html };
        foreach (var img in inlines)
        {
            var res = body.LinkedResources.Add(img.Path);
            res.ContentId = img.ContentId;
        }
        foreach (var path in attachments)
        {
            var att = body.Attachments.Add(path);
            if (attachAs != null && attachAs.TryGetValue(path, out var name) && att is MimePart part) part.FileName = name;
        }
        msg.Body = body.ToMessageBody();
        msg.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId(cfg.From.Contains('@') ? cfg.From.Split('@')[1] : "zalvemex.local");
        return msg;
    }

    /// <summary>Sends the mail and returns its Message-ID.</summary>
    public static async Task<string> SendAsync(EmailCfg cfg, string pw, string to, string subject, string plain, string? html,
        IEnumerable<InlineImage> inlines, IEnumerable<string> attachments, IReadOnlyDictionary<string, string>? attachAs)
    {
        var msg = Build(cfg, to, subject, plain, html, inlines, attachments, attachAs);
        using var smtp = new SmtpClient();
        await smtp.ConnectAsync(cfg.Host, cfg.Port, cfg.Port == 465 ? SecureSocketOptions.SslOnConnect
                                                  : cfg.Port == 25 ? SecureSocketOptions.StartTlsWhenAvailable : SecureSocketOptions.StartTls);
        await smtp.AuthenticateAsync(cfg.From, pw);
        await smtp.SendAsync(msg);
        await smtp.DisconnectAsync(true);
        Log.Write($"[email] sent \"{subject}\" to {to}");
        return msg.MessageId;
    }

    /// <summary>A Gmail link that finds a sent mail again: by its Message-ID when known, else by
    /// recipient and subject in the Sent folder.</summary>
    public static string GmailSentLink(string? messageId, string to, string subject)
    {
        string q = !string.IsNullOrWhiteSpace(messageId)
            ? "rfc822msgid:" + messageId.Trim('<', '>')
            : "in:sent to:" + to + (string.IsNullOrWhiteSpace(subject) ? "" : " subject:\"" + subject + "\"");
        return "https://mail.google.com/mail/u/0/#search/" + Uri.EscapeDataString(q);
    }
}
