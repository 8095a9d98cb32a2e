using System;
using System.CodeDom.Compiler;
using System.Data;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Velopack;

namespace Recall;

/// <summary>
/// Application entry: keeps a single running copy, hands later launches
/// over to it through named events, and runs the command-line test seams.
/// </summary>
public partial class App
{
    // Last moment media work ran; MediaBusy stays true for two seconds after it.
    public static DateTime MediaHeartbeat;

    public static bool MediaBusy
        => (DateTime.UtcNow - MediaHeartbeat).TotalSeconds < 2;

    // Single-instance handling: a second copy pokes the first over one
    // of these events and exits.
    private static Mutex? _instanceLock;
    private static EventWaitHandle? _summonEvent;
    private static EventWaitHandle? _parcelEvent;
    private static EventWaitHandle? _quitEvent;
    // Flipped the moment the user asks to quit, so faults inside the
    // close path can't keep a process alive that has already saved the vault.
    internal static volatile bool ShuttingDown;

    private static EventWaitHandle? _captureEvent;

    // Runs a piece of work on the UI thread from a worker.
    internal static void UI(Action a) => Current?.Dispatcher.BeginInvoke(a);

    // True when this copy was started with --capture.
    public static bool WantsCaptureOnStart { get; private set; }

    // A link handed over on the command line to the first copy.
    public static Parcel.Link? PendingParcel { get; set; }
    public static string ParcelDropPath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "TotalRecall", "parcel-links.txt");

    protected override void OnStartup(StartupEventArgs e)
    {
        // Velopack's hook must run before anything else — the installer
        // invokes us with its own arguments for the hooks.
        try
        {
            VelopackApp.Build().OnBeforeUninstallFastCallback(v => Pulse.SendUninstall(v.ToString())).Run();
        }
        catch (Exception ex) { Log.Write("velopack init: " + ex.Message); }

        // Refuse to run from inside another app's folder — it would give this
        // copy its own sandboxed copy of the memory vault.
        string? redirected = SandboxGuard.RedirectedInto();
        // This runs before the vault is opened for the rollback guard, so a redirected copy never
        // touches a vault.
        if (redirected is not null)
        {
            System.Windows.MessageBox.Show(
                $"ZalveMex was started from inside another app ({redirected}), " +
                $"which would give it a separate, sandboxed copy of your memory.\n\n" +
                $"Nothing was opened. Start ZalveMex from its own icon instead.",
                "ZalveMex", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
            return;
        }

        // Rollback guard: if an update should be rolled back, do it and exit;
        // otherwise remember this version and mark the launch attempt.
        try
        {
            using var guardStore = new Store();
            // The rollback only happens when ShouldRollBackOnLaunch and RollBack both return true.
            // If either returns false, startup goes on and this version is recorded as the current
            // launch.
            if (UpdateService.ShouldRollBackOnLaunch(guardStore, out var target)
                && UpdateService.RollBack(guardStore, out var outcome))
            {
                Log.Write($"[update] auto-rollback to {target}: {outcome}");
                Log.FlushNow();
                Shutdown();
                return;
            }
            // The launch attempt is marked after the rollback check. A launch that crashes later
            // is therefore seen by the check on the next start.
            UpdateService.RememberVersion(guardStore);
            UpdateService.MarkLaunchAttempt(guardStore);
        }
        catch (Exception ex) { Log.Write("rollback guard: " + ex.Message); }

        // Send To handoff: --inbox <file>… copies the files to the
        // Inbox folder and exits (no vault, no window ceremony).
        if (e.Args.Length >= 1 && string.Equals(e.Args[0], "--inbox",
                                                StringComparison.OrdinalIgnoreCase))
        {
            CopyToInbox(e.Args);
            Shutdown();
            return;
        }

        // Thumbnail-kit self-test: --thumb-test <outdir> [face.jpg] <title…> renders the candidate compositions and their scores.
        if (e.Args.Length >= 4 && string.Equals(e.Args[0], "--thumb-test", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var dir = e.Args[1];
                Directory.CreateDirectory(dir);
                byte[]? face = File.Exists(e.Args[2]) ? File.ReadAllBytes(e.Args[2]) : null;
                string title = string.Join(" ", e.Args.Skip(3));
                var scores = new System.Text.StringBuilder();
                // The six variants are numbered 0 to 5 and are passed straight to Compose; the
                // score is computed from the PNG bytes that were just written.
                for (int v = 0; v < 6; v++)
                {
                    var png = ThumbnailKit.Compose(title, face, v);
                    File.WriteAllBytes(Path.Combine(dir, $"thumb-{v}.png"), png);
                    scores.AppendLine($"thumb-{v}\tscore={ThumbnailKit.Score(png):0.000}");
                }
                File.WriteAllText(Path.Combine(dir, "scores.txt"), scores.ToString());
                Log.Write("thumb-test OK: 6 variants + scores → " + dir);
            }
            catch (Exception ex) { Log.Write("thumb-test FAILED: " + ex); }
            Shutdown();
            return;
        }

        // Face-cutout test: --thumb2-test <outdir> <face.jpg> <title…>. Writes cutout.png + thumb2-0..5.png.
        if (e.Args.Length >= 4 && string.Equals(e.Args[0], "--thumb2-test", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var dir = e.Args[1];
                Directory.CreateDirectory(dir);
                byte[] face = File.ReadAllBytes(e.Args[2]);
                string title = string.Join(" ", e.Args.Skip(3));
                var cut = FaceKit.Cutout(face);
                if (cut is null) Log.Write($"thumb2-test: no cutout (FaceKit.Available={FaceKit.Available}) — model missing or inference failed");
                else
                {
                    File.WriteAllBytes(Path.Combine(dir, "cutout.png"), cut);
                    for (int v = 0; v < 6; v++)
                        File.WriteAllBytes(Path.Combine(dir, $"thumb2-{v}.png"),
                            ThumbnailKit.ComposeWithFace(title, null, cut, v));
                    Log.Write("thumb2-test OK: cutout + 6 variants → " + dir);
                }
            }
            catch (Exception ex) { Log.Write("thumb2-test FAILED: " + ex); }
            Shutdown();
            return;
        }

        // Voice test: --kokoro-test <out> [voice] [script…] synthesizes speech and reports where it landed.
        if (e.Args.Length >= 2 && string.Equals(e.Args[0], "--kokoro-test", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                string male = e.Args.Length >= 3 ? e.Args[2] : "am_michael";
                string script = e.Args.Length >= 4 ? string.Join(" ", e.Args.Skip(3))
                              : "Wood carving is one of the oldest crafts in human history. In this video, we trace how a simple chisel shaped entire cultures.";
                // When the voice engine is unavailable the duration is logged as -1.0s, and no
                // file is written.
                double d = KokoroTts.Available ? KokoroTts.Speak(script, e.Args[1], male, 1.0f) : -1;
                Log.Write($"kokoro-test: available={KokoroTts.Available} voice={male} → {e.Args[1]} ({d:0.0}s)");
            }
            catch (Exception ex) { Log.Write("kokoro-test FAILED: " + ex); }
            Shutdown();
            return;
        }

        // Video kit test: --videokit-test <out> <image…> renders a still segment through the video pipeline.
        if (e.Args.Length >= 3 && string.Equals(e.Args[0], "--videokit-test", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                double d = VideoKit.ProduceStillSegment(e.Args.Skip(2).ToArray(),
                    "This segment was rendered by ZalveMex's own video kit. Every chain can now become a video.",
                    e.Args[1], null);
                Log.Write($"videokit-test OK: {e.Args[1]} ({d:0.0}s)");
            }
            catch (Exception ex) { Log.Write("videokit-test FAILED: " + ex); }
            Shutdown();
            return;
        }

        // PDF samples test: --pdf-test <dir> [text-file] writes every sample PDF into <dir>.
        if (e.Args.Length >= 2 && string.Equals(e.Args[0], "--pdf-test", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                PdfSamples.WriteAll(e.Args[1]);
                // An optional third argument is a text file rendered as sample-custom.pdf.
                if (e.Args.Length >= 3 && File.Exists(e.Args[2]))
                    TextPdf.Create(File.ReadAllText(e.Args[2]),
                        Path.Combine(e.Args[1], "sample-custom.pdf"));
                Log.Write("pdf-test OK: samples → " + e.Args[1]);
            }
            catch (Exception ex) { Log.Write("pdf-test FAILED: " + ex); }
            Shutdown();
            return;
        }

        // Pull-tab test: --pulltab-shot <png> [seconds] draws the pull tab at the given age (default 3s).
        if (e.Args.Length >= 2 && string.Equals(e.Args[0], "--pulltab-shot", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                double age = e.Args.Length >= 3 && double.TryParse(e.Args[2], out var a) ? a : 3.0;
                PullTab.DrawTo(e.Args[1], age);
                Log.Write("pulltab-shot OK → " + e.Args[1]);
            }
            catch (Exception ex) { Log.Write("pulltab-shot FAILED: " + ex); }
            Shutdown();
            return;
        }

        // Presets: --preset key=value… writes settings, only when the data-dir override is set.
        if (e.Args.Length >= 2 && string.Equals(e.Args[0], "--preset", StringComparison.OrdinalIgnoreCase))
        {
            // Without the data-dir override, presets would write into the user's real vault, so
            // the switch is refused there.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZALVEMEX_DATA_DIR")))
            {
                Log.Write("preset: refused — ZALVEMEX_DATA_DIR is not set");
            }
            else
            {
                try
                {
                    using var store = new Store();
                    int n = 0;
                    foreach (var kv in e.Args.Skip(1))
                    {
                        int eq = kv.IndexOf('=');
                        // An argument with no '=' is skipped, and so is one starting with '=',
                        // which would mean an empty key. Everything after the first '=' becomes
                        // the value, so "a=b=c" stores "b=c" under "a".
                        if (eq <= 0) continue;
                        store.SetSetting(kv[..eq], kv[(eq + 1)..]);
                        n++;
                    }
                    Log.Write($"preset OK: {n} setting(s) → {store.DataDir}");
                }
                catch (Exception ex) { Log.Write("preset FAILED: " + ex); }
            }
            Shutdown();
            return;
        }

        // --capture is matched anywhere in the arguments, not only at the front.
        bool wantsCapture = e.Args.Any(a => string.Equals(a, "--capture", StringComparison.OrdinalIgnoreCase));

        // The first argument that parses as a parcel link, if any.
        var parcel = e.Args.Select(a => Parcel.TryParse(a)).FirstOrDefault(l => l != null);

        bool isNew;
        // The mutex is local to the login session, so another user signed in on the same machine
        // gets a copy of their own. The mutex is stored in a static field and never released,
        // which keeps this copy the owner until the process ends.
        _instanceLock = new Mutex(true, "Local\\TotalRecall_SingleInstance", out isNew);
        // Order of hand-over: a parcel link first, then --capture, then a plain summon. Each step
        // falls through to the next when the running copy has not opened that event yet, and the
        // message box appears only when every door is missing.
        if (!isNew)
        {
            // Parcel link: park it in the drop file and wake the running copy.
            if (parcel != null)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ParcelDropPath)!);
                    // The link is appended to the drop file before the event is set. Several
                    // launches can then queue links while one wake-up drains them all, because
                    // auto-reset events don't count how many times they were set.
                    File.AppendAllLines(ParcelDropPath, new[] { parcel.Url });
                    using var parcelDoor = EventWaitHandle.OpenExisting("Local\\ZalveMex_Parcel");
                    parcelDoor.Set();
                    Log.Write("startup: parcel link → handed to the running copy");
                    Shutdown();
                    return;
                }
                catch (Exception ex) { Log.Write("startup: parcel hand-over: " + ex.Message); }
            }

            if (wantsCapture)
            {
                try
                {
                    using var captureDoor = EventWaitHandle.OpenExisting("Local\\ZalveMex_CaptureMode");
                    captureDoor.Set();
                    Log.Write("startup: --capture → poked the running copy into capture mode");
                    Log.FlushNow();
                    Shutdown();
                    return;
                }
                catch { }
            }
            try
            {
                using var summonDoor = EventWaitHandle.OpenExisting("Local\\ZalveMex_Summon");
                summonDoor.Set();
                Log.Write("startup: another instance is running — summoned it instead");
                Shutdown();
                return;
            }
            catch { }
            Log.Write("startup: another instance is already running — exiting");
            System.Windows.MessageBox.Show(
                $"ZalveMex is already running.\n\n" +
                $"Move your mouse toward the left side of its screen and click the tab that slides out, or press its capture hotkey.",
                "ZalveMex", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        if (parcel != null) PendingParcel = parcel;
        WantsCaptureOnStart = wantsCapture;

        // Capture door: a --capture poke opens the window and arms capture.
        _captureEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\ZalveMex_CaptureMode");
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // WaitOne throws once the handle is disposed at exit; the catch ends the loop
                    // instead of spinning.
                    _captureEvent.WaitOne();
                    // The cast yields null while the main window is not built yet, so a poke
                    // arriving that early is dropped rather than queued.
                    Dispatcher.BeginInvoke(() =>
                        (MainWindow as MainWindow)?.ArmCaptureFromShell());
                }
                catch { break; }
            }
        }) { IsBackground = true, Name = "ZalveMexCaptureDoor" }.Start();

        // Parcel door: a second copy parked a link in the drop file and
        // poked this event — take the drops in.
        _parcelEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\ZalveMex_Parcel");
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    _parcelEvent.WaitOne();
                    Dispatcher.BeginInvoke(() =>
                        (MainWindow as MainWindow)?.TakeParcelDrops());
                }
                catch { break; }
            }
        }) { IsBackground = true, Name = "ZalveMex parcel door" }.Start();

        // Summon listener: a second instance wakes us up. Slide the
        // window out on the monitor under the cursor.
        _summonEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\ZalveMex_Summon");
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    _summonEvent.WaitOne();
                    Dispatcher.BeginInvoke(() =>
                    {
                        var (mx, my) = Interop.CursorPos();
                        (MainWindow as MainWindow)?.SlideOut(Interop.MonitorBoundsAt(mx, my, true));
                    });
                }
                catch { break; }   // handle closed at exit
            }
        }) { IsBackground = true, Name = "ZalveMex summon listener" }.Start();

        // Quit door: a poke on this event shuts the app down cleanly.
        _quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\ZalveMex_Quit");
        // Unlike the other doors this thread waits once with no loop, since one quit request ends
        // the process.
        new Thread(() =>
        {
            try
            {
                _quitEvent.WaitOne();
                Dispatcher.BeginInvoke(() =>
                {
                    Log.Write("[door] quit requested — shutting down cleanly");
                    Shutdown();
                });
            }
            catch { }   // handle closed at exit
        }) { IsBackground = true, Name = "ZalveMex quit door" }.Start();

        // Runs after the single-instance check, so a pending restore is never applied while
        // another copy holds the vault open.
        MirrorBackup.ApplyPendingRestore();
        base.OnStartup(e);
        new MainWindow().Show();
    }

    /// <summary>True when an exception chain contains a SQLite error that means the vault could not be
    /// opened (busy, locked, read-only, corrupt, can't open, not a database), matched on the error code
    /// or on the engine's own wording.</summary>
    private static bool IsVaultError(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is Microsoft.Data.Sqlite.SqliteException se)
            {
                // The numbers are SQLite primary result codes. The message checks also catch
                // errors where only the text carries the cause, such as an extended code wrapped
                // by a caller.
                if (se.SqliteErrorCode is 5 /*BUSY*/ or 6 /*LOCKED*/ or 8 /*READONLY*/
                                          or 11 /*CORRUPT*/ or 14 /*CANTOPEN*/ or 26 /*NOTADB*/
                    || se.Message.Contains("file is not a database", StringComparison.OrdinalIgnoreCase)
                    || se.Message.Contains("database is locked", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    // Inbox folder in the user profile; an old-named folder is renamed when possible.
    internal static string InboxPath()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string legacy = Path.Combine(home, "TotalRecall Inbox");
        string inbox = Path.Combine(home, "ZalveMex Inbox");
        // If the rename fails, the folder keeps its old name for now.
        try { if (Directory.Exists(legacy) && !Directory.Exists(inbox)) Directory.Move(legacy, inbox); }
        catch (Exception ex) { Log.Write("Inbox rename deferred: " + ex.Message); }
        // When both folders exist after a failed move, the new name wins. The legacy folder is
        // used only when it exists on its own.
        return Directory.Exists(inbox) || !Directory.Exists(legacy) ? inbox : legacy;
    }

    private static void CopyToInbox(string[] args)
    {
        // Folders are flattened one level: top-level files only, capped at 25 per folder.
        try
        {
            var inbox = InboxPath();
            Directory.CreateDirectory(inbox);
            for (int i = 1; i < args.Length; i++)
            {
                try
                {
                    var src = args[i];
                    if (Directory.Exists(src))
                    {
                        var files = Directory.GetFiles(src);
                        // Files are taken in whatever order GetFiles returns them, so which 25 are
                        // copied isn't defined; subfolders are not entered.
                        foreach (var f in files.Take(25))
                            CopyOne(f, inbox);
                        Log.Write($"Right-click folder \"{src}\": copied " +
                                  (files.Length > 25 ? $"the first {25} of {files.Length} files (cap)." : $"{files.Length} file(s)."));
                        continue;
                    }
                    // Arguments that are neither a file nor a folder are skipped silently.
                    if (!File.Exists(src)) continue;
                    CopyOne(src, inbox);
                }
                catch (Exception ex) { Log.Write("Send-to copy failed: " + ex.Message); }
            }
        }
        catch (Exception ex) { Log.Write("CopyToInbox failed: " + ex.Message); }
    }

    private static void CopyOne(string file, string inbox)
    {
        var name = Path.GetFileName(file);
        var dest = Path.Combine(inbox, name);
        // A clash gets a time suffix, so "a.txt" becomes "a_142530.txt". A second clash within the
        // same second makes File.Copy throw, and that is logged per file by the caller.
        if (File.Exists(dest))
            dest = Path.Combine(inbox,
                $"{Path.GetFileNameWithoutExtension(name)}_{DateTime.Now:HHmmss}{Path.GetExtension(name)}");
        File.Copy(file, dest, false);
    }

    public App()
    {
        // Software rendering for the whole process.
        System.Windows.Media.RenderOptions.ProcessRenderMode =
            System.Windows.Interop.RenderMode.SoftwareOnly;

        // Cap animations at 30 frames per second.
        System.Windows.Media.Animation.Timeline.DesiredFrameRateProperty
            .OverrideMetadata(typeof(System.Windows.Media.Animation.Timeline),
                new FrameworkPropertyMetadata(30));

        // Must run before any SQLite connection opens.
        SQLitePCL.Batteries_V2.Init();

        DispatcherUnhandledException += (_, e) =>
        {
            // Stray Win32Exception 1400 (invalid window handle) from a WPF
            // tooltip — swallow it.
            if (e.Exception is System.ComponentModel.Win32Exception wx &&
                wx.NativeErrorCode == 1400 &&
                (wx.StackTrace ?? "").Contains("PopupControlService", StringComparison.Ordinal))
            {
                Log.Write("[tooltip] WPF safe-area glitch (invalid window handle) — swallowed");
                e.Handled = true;
                return;
            }

            // Shutting down: the vault has already been saved, so finish the exit instead of showing a fault box.
            if (ShuttingDown)
            {
                Log.Write("[exit] error while closing, after the vault was saved — finishing the exit: " + e.Exception.GetBaseException().Message);
                Log.FlushNow();
                SystemCursorSkin.Restore();
                e.Handled = true;
                // The PDF guard is armed before Environment.Exit, so the ProcessExit handlers it
                // adds still apply.
                EndPastThePdfDriver();
                Environment.Exit(0);
                return;
            }

            Log.Write("UNHANDLED (UI): " + e.Exception);
            SystemCursorSkin.Restore();
            // A vault that refuses to open gets a plain explanation and a shutdown.
            if (IsVaultError(e.Exception))
            {
                System.Windows.MessageBox.Show(
                    "ZalveMex couldn't open your memory vault.\n\n" +
                    "This usually means another copy is already running (or was just closing) and still has the vault open. " +
                    "Close any other ZalveMex, wait a moment, then start it again.\n\n" +
                    "Your data is not lost.",
                    "ZalveMex — can't open the vault", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                Shutdown();
                return;
            }
            // Show the innermost message too when it differs.
            var cause = e.Exception.GetBaseException();
            System.Windows.MessageBox.Show(
                cause == e.Exception || string.IsNullOrEmpty(cause.Message)
                    ? e.Exception.Message
                    : e.Exception.Message + "\n\nRoot cause: " + cause.Message,
                "ZalveMex error");
            e.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Write("UNHANDLED (domain): " + e.ExceptionObject);
            // The domain handler can't mark the exception handled, so the process is still going
            // down. The cursor and log are settled here because later handlers may never run.
            SystemCursorSkin.Restore();
            Log.FlushNow();
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Write("UNHANDLED (task): " + e.Exception);
            Log.FlushNow();
            // Marking task faults as observed keeps them logged but non-fatal.
            e.SetObserved();
        };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { SystemCursorSkin.Restore(); Log.FlushNow(); };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The base OnExit runs first, so exit handlers see the final exit code before the guard
        // reads Environment.ExitCode.
        base.OnExit(e);
        EndPastThePdfDriver();
    }

    /// <summary>Arms a one-time exit guard: if Windows.Data.Pdf.dll is loaded when the process exits,
    /// the log is flushed and the process is terminated directly with the current exit code, skipping
    /// the rest of the runtime teardown.</summary>
    internal static void EndPastThePdfDriver()
    {
        // Runs once per process, whether called from OnExit or from the fault handler during
        // shutdown; a second ProcessExit handler would terminate twice.
        if (panicArmed) return;
        panicArmed = true;
        if (GetModuleHandle("Windows.Data.Pdf.dll") != IntPtr.Zero)
            Log.Write("[exit] a PDF was drawn this session — ending past the DLL teardown (amdxx64 crash guard)");
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // The module check runs again at exit time, so arming the guard costs nothing in
            // sessions that never loaded the PDF library.
            if (GetModuleHandle("Windows.Data.Pdf.dll") == IntPtr.Zero) return;
            Log.FlushNow();
            // Terminating here skips every ProcessExit handler registered after this one, so the
            // log must be flushed first; the exit code set by Shutdown is kept.
            TerminateProcess(GetCurrentProcess(), (uint)Environment.ExitCode);
        };
    }

    // One guard per process.
    private static bool panicArmed;

    [DllImport("kernel32.dll")] private static extern IntPtr GetModuleHandle(string name);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] private static extern bool TerminateProcess(IntPtr hProcess, uint exitCode);
}
