using MimeKit;
using Recall;
using Xunit;

namespace Recall.Tests;

public class EmailTests
{
    [Fact]
    public void MessageCarriesBothBodiesInlinePicturesAndRenamedAttachments()
    {
        var dir = Directory.CreateTempSubdirectory("mail").FullName;
        var pic = Path.Combine(dir, "shot.png"); File.WriteAllBytes(pic, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        var doc = Path.Combine(dir, "x1.pdf"); File.WriteAllBytes(doc, new byte[] { 0x25, 0x50 });
        var cfg = new EmailCfg("me@gmail.com", "smtp.gmail.com", 587, "Me Myself", "");
        var msg = EmailService.Build(cfg, "a@example.org; b@example.org", "Hello", "plain", "<img src=\"cid:img0\">",
            new[] { new EmailService.InlineImage(pic, "img0") }, new[] { doc }, new Dictionary<string, string> { [doc] = "Invoice.pdf" });
        Assert.Equal("\"Me Myself\" <me@gmail.com>", msg.From.ToString());
        Assert.Equal(2, msg.To.Count);
        Assert.Equal("plain", msg.TextBody);
        Assert.Contains(msg.BodyParts.OfType<MimePart>(), p => p.ContentId == "img0");
        Assert.Equal("Invoice.pdf", msg.Attachments.OfType<MimePart>().Single().FileName);
        Assert.EndsWith("@gmail.com", msg.MessageId);
    }

    [Fact]
    public void GmailLinkFindsByMessageIdElseBySentSearch()
    {
        Assert.Equal("https://mail.google.com/mail/u/0/#search/rfc822msgid%3Aabc%40gmail.com",
            EmailService.GmailSentLink("<abc@gmail.com>", "x@y.z", "s"));
        Assert.Equal("https://mail.google.com/mail/u/0/#search/in%3Asent%20to%3Ax%40y.z%20subject%3A%22Hi%22",
            EmailService.GmailSentLink(null, "x@y.z", "Hi"));
    }

    [Fact]
    public async Task IncomingMessageImportsWithBodiesAndAttachmentBytes()
    {
        var body = new BodyBuilder { TextBody = "see attached", HtmlBody = "<p>see attached</p>" };
        body.Attachments.Add("list.csv", new byte[] { 1, 2, 3 });
        var msg = new MimeMessage { Body = body.ToMessageBody() };
        msg.From.Add(new MailboxAddress("Ann", "ann@example.org"));
        var mail = await EmailInbox.ToIncomingAsync(msg, CancellationToken.None);
        Assert.Equal("(no subject)", mail.Subject);
        Assert.Equal("\"Ann\" <ann@example.org>", mail.From);
        Assert.Equal(("see attached", "<p>see attached</p>"), (mail.Text, mail.Html));
        Assert.Equal("list.csv", mail.Attachments.Single().name);
        Assert.Equal(new byte[] { 1, 2, 3 }, mail.Attachments.Single().data);
    }

    [Fact]
    public async Task HtmlOnlyMessageGetsItsPlainTextFromTheHtml()
    {
        var msg = new MimeMessage { Body = new BodyBuilder { HtmlBody = "<p>Cabin <b>booked</b> for May</p>" }.ToMessageBody() };
        var mail = await EmailInbox.ToIncomingAsync(msg, CancellationToken.None);
        Assert.Equal("Cabin booked for May", mail.Text.Trim());
    }
}
