using System.Globalization;
using Microsoft.Data.Sqlite;
using Recall;
using Xunit;

namespace Recall.Tests;

/// <summary>The vault these tests share: ZALVEMEX_DATA_DIR at a temp folder, set for the whole
/// collection (the variable is process-wide, so the collection runs apart from the others).</summary>
public sealed class VaultFixture : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "zmx-vault-" + Guid.NewGuid().ToString("N"));
    public Store S { get; set; }

    public VaultFixture()
    {
        SQLitePCL.Batteries_V2.Init();
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", Dir);
        S = new Store();
    }

    /// <summary>Closes the vault as a quitting app would, so the next start can swap files.</summary>
    public void Reopen(Action whileClosed)
    {
        S.Dispose();
        SqliteConnection.ClearAllPools();
        whileClosed();
        S = new Store();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", null);
        try { S.Dispose(); SqliteConnection.ClearAllPools(); Directory.Delete(Dir, true); } catch { }
    }
}

[CollectionDefinition("vault", DisableParallelization = true)] public sealed class VaultCollection : ICollectionFixture<VaultFixture> { }

[Collection("vault")]
public class StoreTests(VaultFixture fx)
{
    private Store S => fx.S;

    private long Add(string title, string ocr = "", string? target = null, long chain = 0)
    {
        if (chain == 0) chain = S.GetOrCreateChainByTitle("tests");
        return S.AddBlock(new Block { Title = title, AppName = "Note", OcrText = ocr, Target = target! }, chain).Id;
    }

    private static SqliteConnection Open(string path, string? key)
    {
        var cs = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
        if (key != null) cs.Password = key;
        var c = new SqliteConnection(cs.ToString());
        c.Open();
        return c;
    }

    private static long Count(string path, string? key, string table)
    {
        using var c = Open(path, key);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM " + table;
        return (long)cmd.ExecuteScalar()!;
    }

    [Fact]
    public void VaultIsEncryptedOnDisk()
    {
        Add("secret memo");
        S.Checkpoint();
        var db = Path.Combine(fx.Dir, "vault.db");
        Assert.False(File.ReadAllBytes(db)[..15].SequenceEqual("SQLite format 3"u8.ToArray()));
        Assert.Throws<SqliteException>(() => Count(db, null, "blocks"));
        Assert.True(Count(db, S.Key, "blocks") > 0);
    }

    [Fact]
    public void BlocksChainsAndSettingsOutliveARestart()
    {
        var chain = S.CreateChain("Garden", ChainKind.Topic).Id;
        var id = Add("tomato seedlings", chain: chain);
        S.SetSetting("test:color", "green");
        fx.Reopen(() => { });
        Assert.Equal("tomato seedlings", S.GetBlock(id)!.Title);
        Assert.Equal(new[] { id }, S.GetChainOrder(chain));
        Assert.Equal("green", S.GetSetting("test:color"));
        S.SetSetting("test:color", null);
        Assert.Null(S.GetSetting("test:color"));
    }

    [Fact]
    public void PlaintextVaultIsEncryptedOnceAndItsOldIndexRebuilt()
    {
        var dir = Path.Combine(Path.GetTempPath(), "zmx-legacy-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var db = Path.Combine(dir, "vault.db");
        using (var c = Open(db, null))
        using (var cmd = c.CreateCommand())
        {
            // An early vault: plaintext, and a search index still carrying chain names instead of the label.
            cmd.CommandText = "CREATE TABLE settings(key TEXT PRIMARY KEY, value TEXT); INSERT INTO settings VALUES('legacy','yes');" +
                "CREATE TABLE blocks(id INTEGER PRIMARY KEY, title TEXT NOT NULL, app TEXT NOT NULL, window TEXT NOT NULL, target TEXT, shot TEXT, ocr TEXT NOT NULL, created INTEGER NOT NULL);" +
                $"INSERT INTO blocks(id,title,app,window,ocr,created) VALUES(7,'Tax folder','Explorer','','scan 🏷 receipts',{DateTime.UtcNow.ToFileTimeUtc()});" +
                "CREATE VIRTUAL TABLE blocks_fts USING fts5(title, app, window, ocr, chain_names);";
            cmd.ExecuteNonQuery();
        }
        try
        {
            Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", dir);
            using var legacy = new Store();
            Assert.Equal("yes", legacy.GetSetting("legacy"));
            Assert.True(File.Exists(db + ".plainbak"));
            Assert.Throws<SqliteException>(() => Count(db, null, "settings"));
            Assert.Equal(7, Assert.Single(legacy.Search("receipts", 10)).Id);   // rebuilt with the 🏷 label
        }
        finally { Environment.SetEnvironmentVariable("ZALVEMEX_DATA_DIR", fx.Dir); try { Directory.Delete(dir, true); } catch { } }
    }

    [Fact]
    public void SearchFindsWordFormsAndRanksTheLabelFirst()
    {
        var inBody = Add("weekly notes", "the invoice from the plumber");
        var inTitle = Add("Plumber invoice");
        var hits = S.Search("invoices plumber", out var weak, 20);
        Assert.False(weak);
        Assert.Equal(inTitle, hits[0].Id);
        Assert.Contains(hits, b => b.Id == inBody);
        Assert.Empty(S.Search("plumber zebra", out _, 20));
        Assert.NotEmpty(S.Search("plumber zebra", out weak, 20, true, anyWord: true));
        Assert.True(weak);
    }

    [Fact]
    public void SoftDeleteHidesRestoreBringsBackPurgeForgetsForGood()
    {
        var file = Path.Combine(fx.Dir, "kept.txt");
        File.WriteAllText(file, "hello");
        var id = Add("quarterly walrus report", target: file);
        var rem = S.AddReminder(id, DateTime.UtcNow.AddDays(1), ReminderMode.Subtle, "walrus");

        var batch = S.SoftDelete(new[] { id });
        Assert.True(S.IsTrashed(id));
        Assert.Empty(S.Search("walrus", 10));
        Assert.DoesNotContain(S.GetPendingReminders(), r => r.Id == rem);

        S.Restore(batch);
        Assert.False(S.IsTrashed(id));
        Assert.Single(S.Search("walrus", 10));
        Assert.Contains(S.GetPendingReminders(), r => r.Id == rem);

        S.PurgeTrash(S.SoftDelete(new[] { id }));
        Assert.Null(S.GetBlock(id));
        Assert.True(S.IsNeverAgainFile(file));
        var again = S.AddBlock(new Block { Title = "walrus again", AppName = "Note", Target = file }, S.GetOrCreateChainByTitle("tests"));
        Assert.Equal(0, again.Id);   // refused: deleted for good
    }

    [Fact]
    public void RemindersComeDueInTimeAndSnoozeMovesThem()
    {
        var id = Add("call the dentist");
        var past = S.AddReminder(id, DateTime.UtcNow.AddMinutes(-5), ReminderMode.Aggressive, "now", ReminderRepeat.Weekday, 0, 0, times: 3);
        var future = S.AddReminder(id, DateTime.UtcNow.AddHours(2), ReminderMode.Subtle, "later");
        var due = S.GetDueReminders();
        var r = Assert.Single(due, x => x.Id == past);
        Assert.Equal((ReminderRepeat.Weekday, 3, ReminderMode.Aggressive), (r.Repeat, r.Times, r.Mode));
        Assert.DoesNotContain(due, x => x.Id == future);

        S.MarkReminderDone(past);
        Assert.DoesNotContain(S.GetDueReminders(), x => x.Id == past);
        S.SnoozeReminder(future, DateTime.UtcNow.AddMinutes(-1));
        Assert.Contains(S.GetDueReminders(), x => x.Id == future);

        Assert.True(S.SyncRemindersChain());
        Assert.Contains(id, S.GetChainOrder(S.ChainIdByExactTitle(Store.RemindersChainTitle)!.Value));
    }

    [Fact]
    public void DayChainsAreMadeOnceAndOldTitlesBecomeDates()
    {
        var today = S.GetOrCreateTodayChain();
        Assert.Equal(Store.DayTitle(DateTime.Now), today.Title);
        Assert.Equal(today.Id, S.GetOrCreateCapturesChain().Id);

        var old = S.CreateChain("Friday, March 5, 2027 — Captures", ChainKind.Daily).Id;
        var dupTarget = S.CreateChain("March 6 2027", ChainKind.Daily).Id;
        var dup = S.CreateChain("Saturday, March 6, 2027 — Program Activity", ChainKind.Daily).Id;
        var moved = Add("from the old day", chain: dup);
        S.RenameDayChainsToDates();
        Assert.Equal("March 5 2027", S.GetChain(old).Title);
        Assert.Null(S.GetChain(dup));
        Assert.Contains(moved, S.GetChainOrder(dupTarget));
    }

    [Fact]
    public void AutoSnapshotIsAKeyedCopy()
    {
        Add("snapshot me");
        var snap = AutoBackup.SnapshotNow(S, "test");
        Assert.NotNull(snap);
        Assert.Throws<SqliteException>(() => Count(snap!, null, "blocks"));
        Assert.Equal(S.CountAllBlocks(), Count(snap!, S.Key, "blocks"));
    }

    [Fact]
    public void MirrorRestoreBringsTheDataBack()
    {
        var root = Path.Combine(Path.GetTempPath(), "zmx-drive-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        File.WriteAllBytes(Path.Combine(S.ShotsDir, "shot1.bin"), new byte[] { 1, 2, 3 });
        var keep = Add("mirrored heron");
        S.SetSetting(MirrorBackup.RootKey, root);
        S.SetSetting(MirrorBackup.OnKey, "1");
        var done = new ManualResetEventSlim();
        MirrorBackup.Finished += done.Set;
        MirrorBackup.RunIfDue(S, force: true);
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        MirrorBackup.Finished -= done.Set;
        var mirror = MirrorBackup.MirrorDir(S)!;
        Assert.True(File.Exists(Path.Combine(mirror, "shots", "shot1.bin")));
        var snap = Directory.GetFiles(Path.Combine(mirror, "autobackups"), "vault-*.trauto").Single();

        S.DeleteBlocks(new[] { keep });                 // lost after the mirror pass
        Assert.Null(S.GetBlock(keep));
        MirrorBackup.ScheduleRestore(snap);
        fx.Reopen(MirrorBackup.ApplyPendingRestore);    // what the next start does first
        Assert.Equal("mirrored heron", S.GetBlock(keep)!.Title);
        Assert.NotEmpty(Directory.GetFiles(fx.Dir, "vault-pre-restore-*.trauto"));
        Directory.Delete(root, true);
    }

    [Fact]
    public void MoveFileRoundTripsAndRefusesAWrongPassphrase()
    {
        var before = Add("moved kestrel");
        var file = Path.Combine(Path.GetTempPath(), "zmx-" + Guid.NewGuid().ToString("N") + ".trvault");
        int unreadable = VaultBackup.Export(S, "correct horse", file);
        Assert.Equal(0, unreadable);
        Assert.True(VaultBackup.LooksLikeBackup(file));
        var after = Add("written after the move file");

        Assert.Throws<InvalidDataException>(() => VaultBackup.Restore(fx.Dir, file, "wrong horse"));
        VaultBackup.Restore(fx.Dir, file, "correct horse");
        fx.Reopen(() => VaultBackup.ApplyPendingRestore(fx.Dir));
        Assert.Equal("moved kestrel", S.GetBlock(before)!.Title);
        Assert.Null(S.GetBlock(after));
        Assert.True(File.Exists(Path.Combine(fx.Dir, "vault.db.before-move")));
        Assert.True(File.Exists(Path.Combine(fx.Dir, "restored-from-move-file.flag")));
        File.Delete(file);
    }

    [Fact]
    public void CleanupTrashesBlocksPointingIntoTheMirror()
    {
        var root = Path.Combine(Path.GetTempPath(), "zmx-drive-" + Guid.NewGuid().ToString("N"));
        S.SetSetting(MirrorBackup.RootKey, root);
        var polluted = Add("copy of a copy", target: Path.Combine(root, "TotalRecall Backup", "files", "a.txt"));
        var fine = Add("a real file", target: Path.Combine(fx.Dir, "real.txt"));
        var dry = VaultCleanup.Run(S, dryRun: true);
        Assert.Equal(0, dry.Removed);
        var rep = VaultCleanup.Run(S, dryRun: false);
        Assert.True(rep.Removed >= 1);
        Assert.True(S.IsTrashed(polluted));
        Assert.False(S.IsTrashed(fine));
        Assert.True(File.Exists(rep.SnapshotPath));
    }

    [Fact]
    public async Task ScanWalksByTheRulesAndFillsContent()
    {
        var root = Path.Combine(Path.GetTempPath(), "zmx-scan-" + Guid.NewGuid().ToString("N"));
        foreach (var d in new[] { "docs", "private", "node_modules" }) Directory.CreateDirectory(Path.Combine(root, d));
        File.WriteAllText(Path.Combine(root, "docs", "recipe.txt"), "lemon tart with almond crust");
        File.WriteAllText(Path.Combine(root, "private", "diary.txt"), "not for the index");
        File.WriteAllText(Path.Combine(root, "node_modules", "dep.txt"), "dependency noise");
        IndexRules.Save(S, new[] { root }, new[] { Path.Combine(root, "private") });
        try
        {
            Assert.False(IndexRules.DirIncluded(Path.Combine(root, "private", "sub")));
            Assert.True(IndexRules.ShouldDescend(root));
            ScanIndex.InvalidateKnown();
            await ScanIndex.EnumerateAsync(new[] { root });
            var names = S.ScanQuery(null, limit: 1000).Where(f => f.Path.StartsWith(root)).Select(f => f.Name).ToList();
            Assert.Equal(new[] { "recipe.txt" }, names);

            // The background pass (StartBackground) waits on App.MediaBusy, a WPF type that can't load
            // here; its per-file step is run directly: extract, then store the content.
            foreach (var f in S.ScanPending(24).Where(f => f.Path.StartsWith(root)))
                S.ScanSetContent(f.Id, f.Name, await ScanIndex.ExtractTextAsync(f.Path, f.Size), null);
            Assert.DoesNotContain(S.ScanPending(24), f => f.Path.StartsWith(root));
            var hit = Assert.Single(S.ScanSearchFts("almond", 10));
            Assert.Equal("recipe.txt", hit.Item1.Name);
        }
        finally { IndexRules.Save(S, Array.Empty<string>(), Array.Empty<string>()); Directory.Delete(root, true); }
    }

    [Fact]
    public void ShotsAreSealedOnDiskAndPlaintextOnesAreSweptIn()
    {
        byte[] png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 1, 2, 3, 4 };
        var sealedShot = Path.Combine(S.ShotsDir, "sealed.png");
        ShotCrypto.EncryptToFile(png, sealedShot);
        Assert.NotEqual(png[..4], File.ReadAllBytes(sealedShot)[..4]);
        Assert.Equal(png, ShotCrypto.DecryptFile(sealedShot));

        var oldShot = Path.Combine(S.ShotsDir, "old.png");
        File.WriteAllBytes(oldShot, png);
        Assert.Equal(png, ShotCrypto.DecryptFile(oldShot));     // plaintext still reads before the sweep
        ShotCrypto.MigratePlaintext(S.ShotsDir);
        Assert.NotEqual(png, File.ReadAllBytes(oldShot));
        Assert.Equal(png, ShotCrypto.DecryptFile(oldShot));
    }

    // A vault restored on a new PC: paths recorded under the old data folder are re-homed once.
    [Fact]
    public void RestoredVaultPathsAreReHomedToThisDataFolder()
    {
        const string old = @"C:\Users\ann\AppData\Local\TotalRecall";
        var id = S.AddBlock(new Block { Title = "from the old pc", AppName = "Note", OcrText = "",
            ScreenshotPath = old + @"\shots\a.png", Target = old + @"\files\b.pdf" }, S.GetOrCreateChainByTitle("tests")).Id;
        Assert.Equal((1, 1), S.RebaseVaultPaths());
        var b = S.GetBlock(id)!;
        Assert.Equal(S.ShotsDir.TrimEnd('\\') + @"\a.png", b.ScreenshotPath);
        Assert.Equal(S.FilesDir.TrimEnd('\\') + @"\b.pdf", b.Target);
        Assert.Equal((0, 0), S.RebaseVaultPaths());
    }

    // The never-record list: what matches a site, a program or a title is never stored, its shot goes.
    [Fact]
    public void NeverRecordPlacesAreNotKept()
    {
        Privacy.SaveNever(S, new[] { "https://www.mybank.com/login", @"C:\Apps\Quicken.exe", "x" });
        try
        {
            Privacy.Load(S);
            Assert.Equal(new[] { "mybank.com", "Quicken" }, Privacy.NeverList);
            var chain = S.GetOrCreateChainByTitle("tests");
            var shot = Path.Combine(S.ShotsDir, "bank.png");
            File.WriteAllBytes(shot, new byte[] { 1 });
            Assert.Equal(0, S.AddBlock(new Block { Title = "balance", Target = "https://online.mybank.com/acct", ScreenshotPath = shot }, chain).Id);
            Assert.False(File.Exists(shot));
            Assert.Equal(0, S.AddBlock(new Block { Title = "budget", Proc = "quicken" }, chain).Id);
            Assert.NotEqual(0, S.AddBlock(new Block { Title = "budget", Target = "https://notmybank.com/" }, chain).Id);
        }
        finally { Privacy.SaveNever(S, Array.Empty<string>()); }
    }

    // Cancelling a block's reminders offers an undo that reopens exactly the rows it closed.
    [Fact]
    public void CancelledRemindersComeBackOnUndo()
    {
        var id = Add("renew the passport");
        var open = S.AddReminder(id, DateTime.UtcNow.AddDays(2), ReminderMode.Subtle, "renew");
        var settled = S.AddReminder(id, DateTime.UtcNow.AddDays(3), ReminderMode.Subtle, "old");
        S.MarkReminderDone(settled);
        var ids = S.PendingReminderIds(id);
        Assert.Equal(1, S.CancelRemindersFor(id));
        Assert.DoesNotContain(S.GetPendingReminders(), r => r.BlockId == id);
        Assert.Equal(1, S.ReopenReminders(ids));
        Assert.Equal(new[] { open }, S.GetPendingReminders().Where(r => r.BlockId == id).Select(r => r.Id));
        Assert.Equal(new[] { settled }, S.CancelledFutureReminders(id).Select(c => c.id));
    }

    // The Working History trail: one entry per block, newest look first, trash left out.
    [Fact]
    public void TheViewedTrailKeepsTheLatestLookAndSkipsTheTrash()
    {
        long a = Add("trail osprey"), b = Add("trail kite"), c = Add("trail wren");
        foreach (var id in new[] { a, b, c, a }) { S.LogViewed(id); Thread.Sleep(2); }
        S.SoftDelete(new[] { c });
        Assert.Equal(new[] { a, b }, S.GetViewedBetween(DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1), 50)
            .Select(x => x.Id).Where(x => x == a || x == b || x == c));
        S.RemoveViewed(a);
        Assert.DoesNotContain(S.GetViewedTrail(50), x => x.Id == a);
    }

    // The whole-document PDF catch-up (StartPdfFullBackfill's store side): an indexed PDF is queued,
    // its full read is kept, and a finished one is not queued again.
    [Fact]
    public async Task IndexedPdfsAreReadWholeOnce()
    {
        var root = Path.Combine(Path.GetTempPath(), "zmx-pdfs-" + Guid.NewGuid().ToString("N"));
        var pdf = Path.Combine(root, "ferry.pdf");
        PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new PdfSharp.Snippets.Font.FailsafeFontResolver();   // no Segoe UI here
        TextPdf.Create("Ferry timetable\n\nThe last ferry to Skye leaves at nine.", pdf);
        IndexRules.Save(S, new[] { root }, Array.Empty<string>());
        try
        {
            ScanIndex.InvalidateKnown();
            await ScanIndex.EnumerateAsync(new[] { root });
            foreach (var f in S.ScanPending(24).Where(f => f.Path == pdf))
                S.ScanSetContent(f.Id, f.Name, await ScanIndex.ExtractTextAsync(f.Path, f.Size), null);
            S.PdfBackfillBegin();
            var (id, path, name, _) = Assert.Single(S.PdfBackfillBatch(1000), q => q.Path == pdf);
            S.ScanSetPdfText(id, name, (await PdfText.ReadAsync(path)).Text);
            Assert.DoesNotContain(S.PdfBackfillBatch(1000), q => q.Path == pdf);
            Assert.Contains(S.ScanSearchFts("skye", 10), h => h.Item1.Path == pdf);
            S.PdfBackfillBegin();
            Assert.DoesNotContain(S.PdfBackfillBatch(1000), q => q.Path == pdf);
        }
        finally { IndexRules.Save(S, Array.Empty<string>(), Array.Empty<string>()); Directory.Delete(root, true); }
    }

    // What the librarian and the Deep Look keep on a block: its meaning (nearest blocks by
    // embedding, itself and the trash left out), its digest, and why a document was kept.
    [Fact]
    public void MeaningsDigestsAndReasonsAreKeptPerBlock()
    {
        long a = Add("sea kayak plan"), b = Add("kayak paddles"), c = Add("tax form"), d = Add("kayak trailer");
        S.SetEmbedding(a, new[] { 1f, 0f, 0f }); S.SetEmbedding(b, new[] { 0.9f, 0.1f, 0f });
        S.SetEmbedding(c, new[] { 0f, 1f, 0f }); S.SetEmbedding(d, new[] { 1f, 0.05f, 0f });
        S.SoftDelete(new[] { d });
        Assert.Equal(new[] { b }, S.FindRelated(a, null!, 5, 0.5f).Select(x => x.Id));
        Assert.DoesNotContain(S.BlocksNeedingEmbedding(500), x => x.Id == a);

        S.SetDigest(b, "Two carbon paddles, 220 cm"); S.SetDigest(c, "");
        Assert.Equal(new Dictionary<long, string> { [b] = "Two carbon paddles, 220 cm" }, S.GetDigests(new[] { a, b, c }));

        var doc = Add("lease", target: Path.Combine(fx.Dir, "lease.pdf"));
        Assert.Contains(doc, S.DocsWithoutReason(500));
        S.SetReason(doc, "the flat's lease");
        Assert.DoesNotContain(doc, S.DocsWithoutReason(500));
    }

    // Opening a block from a search counts as a pick of it for that query.
    [Fact]
    public void OpensFromASearchCountAsPicksForThatQuery()
    {
        long a = Add("pick heron"), b = Add("pick egret");
        S.LogOpen(a, "birds", true); S.LogOpen(a, "birds", true); S.LogOpen(b, "birds", true); S.LogOpen(b, null, false);
        var picks = S.PicksFor("birds");
        Assert.True(picks[a] > picks[b] && picks[b] > 0.9);
        Assert.Empty(S.PicksFor("fish"));
    }
}
