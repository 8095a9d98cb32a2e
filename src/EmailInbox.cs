using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace Recall;

/// <summary>
/// One email pulled off the server, decoded and ready to import — the seam between
/// the IMAP transport and the rest of the app.
/// </summary>
public sealed record IncomingMail(
    string Subject, string From, string? Html, string Text,
    List<(string name, byte[] data)> Attachments, string? MessageId = null);

/// <summary>
/// The receiving half of email: polls the label from settings over IMAP, decodes
/// each unread message with MailKit (which does the MIME work — quoted-printable,
/// base64, encoded filenames) and hands it to the import callback, marking the
/// message read only on success.
/// </summary>
public sealed class EmailInbox
{
    private readonly Store _store;
    private readonly Func<IncomingMail, Task> _import;
    private CancellationTokenSource? _cts;

    /// <param name="import">Imports one message; throwing leaves the message unread
    /// so the next poll retries it.</param>
    public EmailInbox(Store store, Func<IncomingMail, Task> import)
    {
        _store = store; _import = import;
    }

    public bool Running => _cts is { IsCancellationRequested: false };

    /// <summary>Start (or restart after settings change) the background poll.</summary>
    public void Start()
    {
        Stop();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => Loop(ct));
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        _cts = null;
    }

    /// <summary>The poll loop: IMAP work runs off the UI thread; the wait between
    /// polls ends as soon as Stop is called.</summary>
    private async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var cfg = BgStore.Use(s => EmailService.LoadImap(s));
            int wait = Math.Max(15, cfg.PollSec);
            if (cfg.Enabled)
            {
                try { await PollOnce(cfg, ct); }
                catch (Exception ex) { Log.Write("EmailInbox poll: " + ex.Message); }
            }
            try { await Task.Delay(TimeSpan.FromSeconds(wait), ct); }
            catch { return; }
        }
    }

    /// <summary>One connection → the unread messages in the configured folder
    /// (MailKit does the MIME decoding) → import each → mark read on success.</summary>
    private async Task PollOnce(ImapCfg cfg, CancellationToken ct)
    {
        var account = BgStore.Use(s => EmailService.LoadCfg(s));
        var pw = BgStore.Use(s => EmailService.GetAppPassword(s));
        if (string.IsNullOrWhiteSpace(account.From) || string.IsNullOrEmpty(pw)) return;

        using var client = new ImapClient();
        await client.ConnectAsync(cfg.Host, cfg.Port, MailKit.Security.SecureSocketOptions.SslOnConnect, ct);
        await client.AuthenticateAsync(account.From, pw, ct);
        var folder = await FindFolder(client, cfg.Folder, ct);
        if (folder == null)
        {
            Log.Write("EmailInbox: folder/label '" + cfg.Folder + "' not found.");
            await client.DisconnectAsync(true, ct);
            return;
        }

        await folder.OpenAsync(FolderAccess.ReadWrite, ct);
        var unseen = await folder.SearchAsync(SearchQuery.NotSeen, ct);
        foreach (var uid in unseen)
        {
            if (ct.IsCancellationRequested) break;
            var msg = await folder.GetMessageAsync(uid, ct);
            var mail = await ToIncomingAsync(msg, ct);
            await _import(mail);                       // throws → stays unread, retried
            if (cfg.MarkSeen)
                await folder.AddFlagsAsync(uid, MessageFlags.Seen, true, ct);   // only after a clean import
        }
        await client.DisconnectAsync(true, ct);
    }

    /// <summary>One decoded message as the app imports it: subject (or "(no subject)"), sender,
    /// both bodies and every attachment's bytes.</summary>
    internal static async Task<IncomingMail> ToIncomingAsync(MimeMessage msg, CancellationToken ct)
    {
        var atts = new List<(string name, byte[] data)>();
        foreach (var att in msg.Attachments)
        {
            if (att is MimePart part)
            {
                using var ms = new MemoryStream();
                await part.Content.DecodeToAsync(ms, ct);
                atts.Add((part.FileName ?? "attachment", ms.ToArray()));
            }
        }
        return new IncomingMail(
            string.IsNullOrWhiteSpace(msg.Subject) ? "(no subject)" : msg.Subject,
            msg.From.ToString(), msg.HtmlBody, msg.TextBody ?? (msg.HtmlBody is { } html ? HtmlText.Convert(html) : ""), atts,
            msg.MessageId);
    }

    /// <summary>Connection test for the settings page — a dry run that reports what
    /// a poll would do, without importing or marking anything.</summary>
    public static async Task<string> TestAsync(Store store, ImapCfg cfg)
    {
        var account = EmailService.LoadCfg(store);
        var pw = EmailService.GetAppPassword(store);
        if (string.IsNullOrWhiteSpace(account.From) || string.IsNullOrEmpty(pw))
            return "Set up your Gmail account in Email setup first.";
        using var client = new ImapClient();
        await client.ConnectAsync(cfg.Host, cfg.Port,
            MailKit.Security.SecureSocketOptions.SslOnConnect, CancellationToken.None);
        await client.AuthenticateAsync(account.From, pw, CancellationToken.None);
        var folder = await FindFolder(client, cfg.Folder, CancellationToken.None);
        if (folder == null)
        {
            await client.DisconnectAsync(true, CancellationToken.None);
            return "Connected — but no folder/label called \"" + cfg.Folder
                 + "\" exists. Create that label in Gmail and move some mail into it.";
        }
        await folder.OpenAsync(FolderAccess.ReadOnly);
        int total = folder.Count;
        var unseen = await folder.SearchAsync(SearchQuery.NotSeen);
        await client.DisconnectAsync(true, CancellationToken.None);
        return $"✓ Connected. \"{cfg.Folder}\" holds {total} message(s) — " +
               $"{unseen.Count} unread will be imported.";
    }

    /// <summary>Walks the personal namespaces for a folder whose name matches
    /// (case-insensitive), at any depth.</summary>
    private static async Task<IMailFolder?> FindFolder(ImapClient client, string name,
        CancellationToken ct)
    {
        foreach (var ns in client.PersonalNamespaces)
        {
            var top = await client.GetFolderAsync(ns.Path, ct);
            var found = await SearchTree(top, name, ct);
            if (found != null) return found;
        }
        return null;
    }

    private static async Task<IMailFolder?> SearchTree(IMailFolder folder, string name,
        CancellationToken ct)
    {
        foreach (var sub in await folder.GetSubfoldersAsync(false, ct))
        {
            if (string.Equals(sub.Name, name, StringComparison.OrdinalIgnoreCase))
                return sub;
            var inner = await SearchTree(sub, name, ct);
            if (inner != null) return inner;
        }
        return null;
    }
}
