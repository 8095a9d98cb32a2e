using Recall;
using Xunit;

namespace Recall.Tests;

public class ContactImportTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("contacts").FullName;
    readonly Store _store;

    public ContactImportTests()
    {
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", _dir);
        _store = new Store();
    }

    public void Dispose() => _store.Dispose();

    string Write(string name, string text) { var p = Path.Combine(_dir, name); File.WriteAllText(p, text); return p; }

    [Fact]
    public void CsvTakesEveryMailColumnButDisplayNames()
    {
        var csv = Write("c.csv",
            "First Name,Last Name,E-mail Address,E-mail Display Name,E-mail 2 Address\n" +
            "Ada,Lovelace,ada@example.org,Ada L (ada@example.org),countess@example.org\n" +
            "Bob,,not-an-address,,\n" +
            "Cy,Young,\"cy@example.com\"\n");
        Assert.Equal(3, ContactImport.FromCsv(_store, csv));
        Assert.Equal(0, ContactImport.FromCsv(_store, Write("n.csv", "Name,Phone\nZed,123\n")));
    }

    [Fact]
    public void VcardGivesOneContactPerEmailLine()
    {
        var vcf = Write("c.vcf",
            "BEGIN:VCARD\nFN;CHARSET=UTF-8:Grace Hopper\nEMAIL;TYPE=work:grace@navy.example\nEMAIL:gh@example.com\nEND:VCARD\n" +
            "BEGIN:VCARD\nEMAIL:nobody\nEND:VCARD\n");
        Assert.Equal(2, ContactImport.FromVcf(_store, vcf));
    }

    // Mail kept in the vault: every From/To/Cc mailbox becomes a contact, once.
    [Fact]
    public void SavedMailGivesItsSendersAndRecipients()
    {
        var files = Path.Combine(_dir, "files", "mail");
        Directory.CreateDirectory(files);
        Write(Path.Combine("files", "mail", "a.eml"), "From: Ada Lovelace <ada@example.org>\r\nTo: bob@example.com, Cy <cy@example.com>\r\n" +
            "Cc: ada@example.org\r\nSubject: engines\r\n\r\nHello\r\n");
        Assert.Equal(4, ContactImport.FromVaultEmails(_store, Path.Combine(_dir, "files")));
        Assert.Equal(new[] { ("ada@example.org", "Ada Lovelace") }, _store.SearchContacts("lovelace", 5));
        Assert.Single(_store.SearchContacts("ada@", 5));
    }
}
