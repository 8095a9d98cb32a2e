using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Recall;

/// <summary>
/// Pick the snip shortcut from a list of combinations no other app is using. Built by registering
/// each candidate as a real system hotkey: if another app already owns it, the register fails and
/// the combination never appears.
/// </summary>
public partial class HotkeyDialog : Window
{
    const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_WIN = 0x0008;
    /// <summary>
    /// One fixed id is enough for probing, because each probe registers and then unregisters before
    /// the next one starts.
    /// </summary>
    const int ProbeId = 0xCAFE;
    const int MaxChoices = 40;

    readonly MainWindow? _main;
    readonly string _current;
    nint _hwnd;
    public uint Mods { get; private set; }
    public uint Vk { get; private set; }
    bool _capturing;

    public HotkeyDialog(string current, MainWindow? main = null)
    {
        InitializeComponent();
        _main = main;
        _current = current;
        HintText.Text = "Current: " + current;
        // Populate waits for Loaded so the window handle exists. Before that, EnsureHandle would
        // create it early and every probe would run against a window not yet shown.
        Loaded += (_, _) => Populate();
        PreviewKeyDown += OnKey;
    }

    void Populate()
    {
        _hwnd = new WindowInteropHelper(this).EnsureHandle();

        // Keyboard shortcuts can't be plain letters or Space (you'd type nothing). Modifiers get
        // pressed before the key, which is what keeps them from swallowing ordinary typing
        // (Ctrl+C is Copy, not your C key). Alt is last because Windows reserves it for menus,
        // so Alt+plain-key hotkeys are the least reliable kind.
        var mods = new (uint Mod, string Name)[]
        {
            (MOD_WIN, "Win"),
            (MOD_CONTROL, "Ctrl"),
            (MOD_ALT, "Alt"),
        };
        var keys = new List<uint>();
        foreach (char c in "RCGTQZJKBDEHNM") keys.Add(c);   // letters (uppercase VK equals the char)
        for (uint vk = 0x70; vk <= 0x7B; vk++) keys.Add(vk);   // F1-F12
        // No bare-key (unmodified) combos at all — any conflict found later can only ever involve
        // a modifier, never a plain key.

        var choices = new List<Combo>();
        foreach (var (mod, modName) in mods)
        {
            foreach (uint vk in keys)
            {
                // Candidates are tried in order: Win first, then Ctrl, then Alt, and letters
                // before F1–F12. The cap of 40 stops probing once that many have passed, so Alt
                // combinations may never be tried.
                if (choices.Count >= MaxChoices) break;
                if (!Probe(mod, vk)) continue;
                choices.Add(new Combo(mod, vk, modName + " + " + KeyName(vk)));
            }
            if (choices.Count >= MaxChoices) break;
        }

        ComboList.ItemsSource = choices;
        // The saved choice is matched by its display text, for example "Ctrl + R". If it wasn't
        // probed or is now taken, the first free entry is selected instead.
        var pick = choices.FirstOrDefault(c => c.Text == _current) ?? choices.FirstOrDefault();
        ComboList.SelectedItem = pick;
        if (choices.Count == 0)
        {
            // Can't even start — everything in the list is taken.
            HintText.Text = "No free combinations found — close other apps and try again.";
        }
    }

    // Register a candidate as a real hotkey to see whether another app owns it, then give it back.
    bool Probe(uint mods, uint vk)
    {
        // With no handle a candidate counts as taken. An empty list is therefore what the user
        // sees if probing fails.
        if (_hwnd == IntPtr.Zero) return false;
        if (!NativeHotkey.Register(_hwnd, ProbeId, mods, vk)) return false;
        // The probe gives the hotkey straight back, so passing only means the combination was free
        // at that moment.
        NativeHotkey.Unregister(_hwnd, ProbeId);
        return true;
    }

    static string KeyName(uint vk) => KeyInterop.KeyFromVirtualKey((int)vk).ToString();

    void ComboList_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ComboList.SelectedItem is Combo c)
        {
            Mods = c.Mods;
            Vk = c.Vk;
            _capturing = false;
            CustomText.Text = "";
            SaveBtn.IsEnabled = true;
        }
    }

    void Custom_Click(object sender, RoutedEventArgs e)
    {
        _capturing = true;
        // Clearing the selection raises ComboList_Changed with a null item. That handler ignores
        // it, so capture mode survives.
        ComboList.SelectedItem = null;
        SaveBtn.IsEnabled = false;
        // FindResource throws when the key is missing, so the Gray fallback is only reached if the
        // resource itself is null.
        CustomText.Foreground = (System.Windows.Media.Brush)FindResource("Text2") ?? System.Windows.Media.Brushes.Gray;
        CustomText.Text = "Press your keys now…";
        Keyboard.Focus(this);
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        if (!_capturing) return;
        e.Handled = true;
        // When Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        uint mods = 0;
        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) mods |= MOD_CONTROL;
        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) mods |= MOD_SHIFT;
        if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) mods |= MOD_ALT;
        if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin)) mods |= MOD_WIN;

        // Modifier pressed on its own — wait for the actual key.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
                 or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
        {
            CustomText.Text = mods == 0 ? "Press your keys now…" : Describe(mods) + " + …";
            return;
        }
        // Shift alone is not enough. At least one of Ctrl, Alt or Win is required, matching the
        // built-in list.
        if ((mods & (MOD_CONTROL | MOD_ALT | MOD_WIN)) == 0)
        {
            CustomText.Text = $"{Describe(mods)} + {key}  —  add Ctrl, Alt, or Win";
            SaveBtn.IsEnabled = false;
            return;
        }

        uint vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        // The custom combination goes through the same register-and-release check as the list
        // entries.
        if (!Probe(mods, vk))
        {
            CustomText.Text = $"{Describe(mods)} + {key}  —  already used by another app";
            SaveBtn.IsEnabled = false;
            return;
        }
        Mods = mods; Vk = vk;
        CustomText.Text = $"{Describe(mods)} + {key}";
        SaveBtn.IsEnabled = true;
    }

    static string Describe(uint mods)
    {
        var parts = new List<string>();
        if ((mods & MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((mods & MOD_SHIFT) != 0) parts.Add("Shift");
        if ((mods & MOD_ALT) != 0) parts.Add("Alt");
        if ((mods & MOD_WIN) != 0) parts.Add("Win");
        return parts.Count == 0 ? "" : string.Join(" + ", parts);
    }

    void Help_Click(object sender, RoutedEventArgs e)
    {
        if (_main != null) new HelpWindow(_main) { Owner = this }.ShowDialog();
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        // Zero in either field means nothing valid was picked or captured, so the dialog stays
        // open.
        if (Mods == 0 || Vk == 0) return;
        DialogResult = true;
        Close();
    }
    void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    sealed record Combo(uint Mods, uint Vk, string Text)
    {
        /// <summary>
        /// The ComboBox shows ToString, and Populate compares this same text with the current
        /// setting.
        /// </summary>
        public override string ToString() => Text;
    }
}
