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
}
