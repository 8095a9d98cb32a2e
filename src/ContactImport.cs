using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using MimeKit;

namespace Recall;

/// <summary>Builds the local autocomplete pool from where contacts live on a Windows machine:
/// Outlook (via COM automation), the vault's own email archive, and .vcf / CSV exports.</summary>
public static class ContactImport
{
    /// <summary>CSV contact export. Header row detection: any column containing "mail" (but not
    /// "display") is treated as an email address; a column named "name" or "full name" becomes the
    /// display name when present, otherwise first + last name joined with a space is used.</summary>
    public static int FromCsv(Store store, string path)
    {
        var lines = File.ReadAllLines(path);
        if (lines.Length < 2) return 0;
        var headers = SplitCsv(lines[0]);
        var emailCols = new List<int>();
        int nameCol = -1, first = -1, last = -1;
        for (int i = 0; i < headers.Length; i++)
        {
            string h = headers[i].Trim().ToLowerInvariant();
            // "E-mail Display Name" style columns hold names, not addresses, so they are excluded.
            if (h.Contains("mail") && !h.Contains("display")) emailCols.Add(i);
            else if (h == "name" || h == "full name") nameCol = i;
            else if (h.Contains("first name")) first = i;
            else if (h.Contains("last name")) last = i;
        }
        if (emailCols.Count == 0) return 0;

        int n = 0;
        foreach (var line in lines.Skip(1))
        {
            var cells = SplitCsv(line);
            // An explicit name column wins; otherwise "Ada" + "Lovelace" gives "Ada Lovelace", and
            // a missing half is dropped rather than leaving a stray space.
            string name = nameCol >= 0 && nameCol < cells.Length ? cells[nameCol].Trim()
                        : string.Join(' ', new[] { first >= 0 && first < cells.Length ? cells[first].Trim() : "",
                                                   last  >= 0 && last  < cells.Length ? cells[last].Trim() : "" }
                              .Where(s => s.Length > 0));
            foreach (int ci in emailCols)
            {
                // Short rows (trailing empty cells trimmed by the exporter) skip the missing
                // columns.
                if (ci >= cells.Length) continue;
                var m = EmailRx.Match(cells[ci]);
                if (!m.Success) continue;
                store.UpsertContact(m.Value, name, "csv");
                // Counts every address upserted, so a row with two email columns adds 2, and
                // repeats across rows are still counted.
                n++;
            }
        }
        return n;
    }

    /// <summary>vCard file. Hand-rolled parse: the FN line gives the display name for the card, every
    /// EMAIL line gives an address. Folded continuation lines (a leading space/tab) are ignored.</summary>
    public static int FromVcf(Store store, string path)
    {
        int n = 0;
        string name = "";
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            // Resets the name so a card without FN doesn't inherit the previous card's name.
            if (line.StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase)) { name = ""; continue; }
            // Also matches parameterised forms such as "FN;CHARSET=UTF-8:Name", since the value is
            // taken after the first colon.
            if (line.StartsWith("FN", StringComparison.OrdinalIgnoreCase) && line.Contains(':'))
                name = line[(line.IndexOf(':') + 1)..].Trim();
            if (line.StartsWith("EMAIL", StringComparison.OrdinalIgnoreCase))
            {
                var m = EmailRx.Match(line);
                if (!m.Success) continue;
                store.UpsertContact(m.Value, name, "vcard");
                n++;
            }
        }
        return n;
    }

    /// <summary>Reads the default Contacts folder of the Outlook profile through COM automation;
    /// each contact contributes up to three addresses.</summary>
    public static int FromOutlook(Store store)
    {
        // Late-bound COM: nothing here depends on an Outlook interop assembly at build time.
        dynamic app = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application")
            ?? throw new InvalidOperationException("Outlook isn't installed on this machine."))!;
        // OlDefaultFolders: Contacts=10
        dynamic folder = app.GetNamespace("MAPI").GetDefaultFolder(10);
        int n = 0;
        foreach (dynamic c in (IEnumerable)folder.Items)
        {
            // Stays null when FullName throws; the upsert then gets a null name.
            string name = null!;
            try { name = (string)c.FullName; } catch { }
            foreach (var prop in new[] { "Email1Address", "Email2Address", "Email3Address" })
            {
                string addr = null!;
                // Read through reflection by name so the three address properties share one loop;
                // a contact type without the property simply yields nothing.
                try { addr = (string)c.GetType().InvokeMember(prop, System.Reflection.BindingFlags.GetProperty, null, c, null)!; }
                catch { }
                // Exchange-style entries can hold a non-SMTP address; anything without '@' is
                // dropped.
                if (string.IsNullOrWhiteSpace(addr) || !addr.Contains('@')) continue;
                store.UpsertContact(addr, name, "outlook");
                n++;
            }
        }
        return n;
    }

    /// <summary>Walks every .eml under the vault's files folder and harvests the From/To/Cc mailboxes.
    /// Dedupe is the upsert's job.</summary>
    public static int FromVaultEmails(Store store, string filesDir)
    {
        int n = 0;
        foreach (var f in Directory.EnumerateFiles(filesDir, "*.eml", SearchOption.AllDirectories))
        {
            try
            {
                var msg = MimeMessage.Load(f);
                foreach (var mb in msg.From.Mailboxes.Concat(msg.To.Mailboxes).Concat(msg.Cc.Mailboxes))
                {
                    store.UpsertContact(mb.Address, mb.Name, "harvest");
                    // Counts mailboxes seen, not distinct contacts.
                    n++;
                }
            }
            catch (Exception ex) { Log.Write("contact harvest " + Path.GetFileName(f) + ": " + ex.Message); }
        }
        return n;
    }

    /// <summary>
    /// Used to pull one address out of a cell or a vCard line that may also carry other text.
    /// </summary>
    static readonly Regex EmailRx = new(@"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}", RegexOptions.Compiled);

    /// <summary>Quotes-aware split (cells containing commas are wrapped in "...").</summary>
    static string[] SplitCsv(string line)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        bool q = false;
        foreach (var ch in line)
        {
            // Quotes only toggle state and are never kept, so an escaped "" inside a cell
            // vanishes.
            if (ch == '"') { q = !q; continue; }
            if (ch == ',' && !q) { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        cells.Add(sb.ToString());
        return cells.ToArray();
    }
}
