/*
 * Builds a borderless window that lists the built-in tasks from TaskPicker.BuiltIns and any extra
 * names passed in as myEffects, each with an on/off switch. The off-set is read from the Store
 * once, at construction. Each switch flip edits that set and writes the whole set back straight
 * away, so there is no separate save step. TasksOff is static so other code can read the same set
 * without opening the window. The window closes on Escape or when it loses activation, and
 * CloseOnce keeps those two paths from closing it twice.
 */
namespace Recall;

/// <summary>
/// Opened from the ✨ popup. One switch per thing you can do: built-ins and your own
/// Skills in one place. Stored as a newline list of names that are OFF, so anything
/// new defaults on.
///
/// Borderless, no taskbar entry, closes on Esc / deactivation.
/// </summary>
public sealed class EffectsConfig : System.Windows.Window
{
    private const string SettingKey = "tasksOff";
    private readonly Store _store;
    private readonly System.Collections.Generic.HashSet<string> _off;
    /// <summary>
    /// Set by CloseOnce, because Escape closes the window and that close deactivates it, which
    /// queues a second close from the Deactivated handler.
    /// </summary>
    private bool _closing;

    public EffectsConfig(Store store, System.Collections.Generic.IReadOnlyList<string> myEffects)
    {
        _store = store;
        // This is the window's working copy; Set rewrites the stored setting from this set alone,
        // so changes made to the setting elsewhere while the window is open are overwritten.
        _off = TasksOff(store);
        WindowStyle = System.Windows.WindowStyle.None;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        Background = System.Windows.Media.Brushes.Transparent;   // the card has the corners
        // WPF only permits AllowsTransparency with WindowStyle None, set above; together they let
        // the card's rounded corners and shadow show without a square frame.
        AllowsTransparency = true;

        var list = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 2, 0, 0) };
        list.Children.Add(Header("BUILT-IN TASKS", System.Windows.Media.Color.FromRgb(0x8B, 0x97, 0xA6)));
        foreach (var (emoji, name) in TaskPicker.BuiltIns)
            list.Children.Add(Row(emoji, name));
        // The second section and its header appear only when the caller passes at least one name.
        if (myEffects.Count > 0)
        {
            list.Children.Add(Header("MY EFFECTS  ·  from your 🛠️ Skills", System.Windows.Media.Color.FromRgb(0xC9, 0x8F, 0x3B)));
            foreach (var name in myEffects)
                list.Children.Add(Row("🛠️", name));
        }

        var card = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0x20, 0x2E)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3C, 0x4E, 0x70)),
            BorderThickness = new System.Windows.Thickness(1.5),
            CornerRadius = new System.Windows.CornerRadius(14),
            Padding = new System.Windows.Thickness(26, 20, 26, 22),
            Margin = new System.Windows.Thickness(12),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 22, ShadowDepth = 4, Opacity = 0.35 },
        };
        var body = new System.Windows.Controls.StackPanel
        {
            Children =
            {
                new System.Windows.Controls.TextBlock { Text = "Tasks & Effects", Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 17, FontWeight = System.Windows.FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center },
                new System.Windows.Controls.Border
                {
                    Width = 56, Height = 3, CornerRadius = new System.Windows.CornerRadius(1.5),
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2D, 0x6C, 0xDF)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 7, 0, 6),
                },
                new System.Windows.Controls.TextBlock { Text = "Anything switched off disappears from the ✨ popup. Changes save instantly.",
                    FontSize = 11.5, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8B, 0x97, 0xA6)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 0, 6) },
                new System.Windows.Controls.ScrollViewer
                {
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    MaxHeight = 520,
                    Content = list,
                },
                new System.Windows.Controls.TextBlock { Text = "Esc to close", FontSize = 11,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5C, 0x69, 0x79)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 14, 0, 0) },
            },
        };
        card.Child = body;

        Content = card;
        // Deferred at Background priority so the close runs after WPF finishes handling the
        // deactivation, not inside it.
        Deactivated += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            // Hand focus back to the owner if it is leaving the app entirely.
            if (Interop.GetForeground() is null) Owner?.Activate();
            CloseOnce();
        }, System.Windows.Threading.DispatcherPriority.Background);
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) CloseOnce(); };
    }

    /// <summary>
    /// A missing setting becomes an empty set. Lines are split on '\n', blanks dropped and each
    /// entry trimmed, so a stored "\r" is removed too; lookups ignore case, e.g. "Summarize\n
    /// translate \n" gives a set in which Contains("Translate") is true.
    /// </summary>
    public static System.Collections.Generic.HashSet<string> TasksOff(Store store)
        => new((store.GetSetting(SettingKey) ?? "").Split('\n', System.StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()),
            System.StringComparer.OrdinalIgnoreCase);

    private void CloseOnce() { if (_closing) return; _closing = true; Close(); }

    private static System.Windows.Controls.TextBlock Header(string text, System.Windows.Media.Color color)
        => new System.Windows.Controls.TextBlock
        {
            Text = text, FontSize = 10, FontWeight = System.Windows.FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(color),
            Margin = new System.Windows.Thickness(2, 14, 0, 8),
        };

    private System.Windows.FrameworkElement Row(string emoji, string name)
    {
        // FindResource throws if no "SwitchToggle" style exists in the application resources.
        var t = new System.Windows.Controls.Primitives.ToggleButton
        {
            Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("SwitchToggle"),
            IsChecked = !_off.Contains(name),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = "On = offered in the ✨ popup",
        };
        t.Checked += (_, _) => Set(name, true);
        t.Unchecked += (_, _) => Set(name, false);

        var dock = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 9), MinWidth = 360 };
        // DockPanel lays out children in order: the switch is added first and docked right, and
        // the label, added last, fills the remaining width because the last child fills by
        // default.
        System.Windows.Controls.DockPanel.SetDock(t, System.Windows.Controls.Dock.Right);
        dock.Children.Add(t);
        var label = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new System.Windows.Thickness(0, 0, 14, 0) };
        label.Children.Add(new System.Windows.Controls.TextBlock { Text = emoji, FontSize = 14, Margin = new System.Windows.Thickness(0, 0, 9, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        label.Children.Add(new System.Windows.Controls.TextBlock { Text = name, FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        dock.Children.Add(label);
        return dock;
    }

    private void Set(string name, bool on)
    {
        // Both operations are harmless on repeats: removing an absent name or adding one already
        // present leaves the set unchanged.
        if (on) _off.Remove(name); else _off.Add(name);
        // Rewrites the full list each time, in the set's own order. For example, with {A} off,
        // switching B off stores "A\nB"; switching everything back on stores an empty string,
        // which TasksOff reads back as an empty set.
        _store.SetSetting(SettingKey, string.Join('\n', _off));
    }
}
