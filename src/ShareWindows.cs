using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Recall;

/// <summary>Small code-built dialogs shared by the send / share, note and teach-up jobs.</summary>
internal static class DialogKit
{
    public static Window Make(Window w, string title, double width)
    {
        w.Title = title; w.Width = width; w.SizeToContent = SizeToContent.Height;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner; w.ResizeMode = ResizeMode.NoResize;
        w.Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF8, 0xFA));
        w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
        return w;
    }

    public static TextBlock Text(string s, double size = 13, bool bold = false) => new()
    {
        Text = s, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
    };

    public static Button Btn(string s, bool primary = false) => new()
    {
        Content = s, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(6, 0, 0, 0), MinWidth = 80,
        Background = primary ? new SolidColorBrush(Color.FromRgb(0x2D, 0x6C, 0xDF)) : Brushes.White,
        Foreground = primary ? Brushes.White : Brushes.Black,
    };

    public static StackPanel Row(params UIElement[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        foreach (var i in items) p.Children.Add(i);
        return p;
    }
}

/// <summary>SEND card: who the chain goes to (a saved associate, or a new name + address) and
/// the sender's call name.</summary>
public sealed class ShareWindow : Window
{
    public string CallName => _call.Text.Trim();
    public List<(string name, string ip)> Associates { get; }
    public (string name, string ip)? Picked { get; private set; }
    readonly TextBox _call = new() { Margin = new Thickness(0, 0, 0, 8) };

    public ShareWindow(string chainTitle, int count, string? callName, string? tailscaleIp, List<(string name, string ip)> associates)
    {
        DialogKit.Make(this, "Send a chain", 420);
        Associates = associates.ToList();
        _call.Text = callName ?? "";
        var root = new StackPanel { Margin = new Thickness(18) };
        root.Children.Add(DialogKit.Text($"📤 Send “{chainTitle}” ({count} block{(count == 1 ? "" : "s")})", 15, true));
        root.Children.Add(DialogKit.Text("Your call name (they see who it's from):"));
        root.Children.Add(_call);
        if (tailscaleIp != null) root.Children.Add(DialogKit.Text("This PC on your tailnet: " + tailscaleIp, 11));
        var list = new ListBox { MaxHeight = 180, Margin = new Thickness(0, 0, 0, 8) };
        foreach (var a in Associates) list.Items.Add($"{a.name}  —  {a.ip}");
        root.Children.Add(list);
        var name = new TextBox { Margin = new Thickness(0, 0, 0, 4) }; var ip = new TextBox();
        root.Children.Add(DialogKit.Text("…or someone new: name, then address (100.x.y.z or 192.168.x.x)", 11));
        root.Children.Add(name); root.Children.Add(ip);
        var send = DialogKit.Btn("Send", true); var cancel = DialogKit.Btn("Cancel");
        send.Click += (_, _) =>
        {
            if (name.Text.Trim().Length > 0 && ip.Text.Trim().Length > 0)
            {
                var fresh = (name.Text.Trim(), ip.Text.Trim());
                Associates.RemoveAll(a => a.name.Equals(fresh.Item1, StringComparison.OrdinalIgnoreCase));
                Associates.Add(fresh);
                Picked = fresh;
            }
            else if (list.SelectedIndex >= 0) Picked = Associates[list.SelectedIndex];
            if (Picked != null) Close();
        };
        cancel.Click += (_, _) => Close();
        root.Children.Add(DialogKit.Row(cancel, send));
        Content = root;
    }
}

/// <summary>Consent card for a chain someone sends: Accept or Decline.</summary>
public sealed class ShareOfferWindow : Window
{
    public bool Accepted { get; private set; }

    public ShareOfferWindow(string from, string title, int count, long bytes, string via)
    {
        DialogKit.Make(this, "A chain for you", 400);
        Topmost = true;
        var root = new StackPanel { Margin = new Thickness(18) };
        root.Children.Add(DialogKit.Text($"📨 {from} sends you “{title}”", 15, true));
        root.Children.Add(DialogKit.Text($"{count} block{(count == 1 ? "" : "s")} · {MainWindow.HumanSize(bytes)} · via {via}"));
        var yes = DialogKit.Btn("Accept", true); var no = DialogKit.Btn("Decline");
        yes.Click += (_, _) => { Accepted = true; Close(); };
        no.Click += (_, _) => Close();
        root.Children.Add(DialogKit.Row(no, yes));
        Content = root;
    }
}

/// <summary>Picks the peer ticked blocks go to.</summary>
public sealed class PeerSend : Window
{
    public (string name, string ip)? Picked { get; private set; }

    public PeerSend(List<(string name, string ip)> peers)
    {
        DialogKit.Make(this, "Send to a peer", 340);
        var root = new StackPanel { Margin = new Thickness(18) };
        root.Children.Add(DialogKit.Text("📡 Send the ticked blocks to…", 14, true));
        foreach (var p in peers)
        {
            var b = DialogKit.Btn($"{p.name}  ({p.ip})"); b.Margin = new Thickness(0, 0, 0, 6);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            var peer = p;
            b.Click += (_, _) => { Picked = peer; Close(); };
            root.Children.Add(b);
        }
        Content = root;
    }
}

/// <summary>Quick note / document editor: a title and a rich text body.</summary>
public sealed class NoteEditor : Window
{
    readonly TextBox _title = new() { FontSize = 15, Margin = new Thickness(0, 0, 0, 8) };
    readonly RichTextBox _body = new() { Height = 320, AcceptsTab = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    public string NoteTitle => _title.Text.Trim().Length > 0 ? _title.Text.Trim() : "Note " + DateTime.Now.ToString("MMM d, HH:mm");
    public FlowDocument Document => _body.Document;

    public NoteEditor() : this("", null, "Quick note") { }

    public NoteEditor(string title, FlowDocument? doc, string heading)
    {
        DialogKit.Make(this, heading, 620);
        ResizeMode = ResizeMode.CanResize;
        _title.Text = title;
        if (doc != null) _body.Document = doc;
        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(DialogKit.Text(heading, 15, true));
        root.Children.Add(_title); root.Children.Add(_body);
        var save = DialogKit.Btn("Save", true); var cancel = DialogKit.Btn("Cancel");
        save.Click += (_, _) => DialogResult = true;
        cancel.Click += (_, _) => DialogResult = false;
        root.Children.Add(DialogKit.Row(cancel, save));
        Content = root;
        Loaded += (_, _) => (title.Length == 0 ? (Control)_title : _body).Focus();
    }
}

/// <summary>Teach-up round: one untagged memory at a time; the words typed become its keywords.</summary>
public sealed class TeachUp : Window
{
    public int Taught { get; private set; }
    readonly List<Block> _blocks;
    readonly Action<long, string> _stamp;
    int _at;
    readonly TextBlock _what = DialogKit.Text("", 14, true);
    readonly TextBlock _count = DialogKit.Text("", 11);
    readonly TextBox _words = new();

    public TeachUp(List<Block> blocks, Action<long, string> stamp)
    {
        DialogKit.Make(this, "Teach your memories", 460);
        _blocks = blocks; _stamp = stamp;
        var root = new StackPanel { Margin = new Thickness(18) };
        root.Children.Add(_count); root.Children.Add(_what);
        root.Children.Add(DialogKit.Text("A few words you'd search for it by:"));
        root.Children.Add(_words);
        var teach = DialogKit.Btn("Teach", true); var skip = DialogKit.Btn("Skip"); var done = DialogKit.Btn("Done");
        teach.Click += (_, _) => Next(true);
        skip.Click += (_, _) => Next(false);
        done.Click += (_, _) => Close();
        _words.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Next(true); } };
        root.Children.Add(DialogKit.Row(done, skip, teach));
        Content = root;
        ShowItem(0);
        Loaded += (_, _) => _words.Focus();
    }

    void ShowItem(int i)
    {
        _at = i;
        if (i >= _blocks.Count) { if (IsLoaded) Close(); return; }
        var b = _blocks[i];
        _count.Text = $"{i + 1} of {_blocks.Count}";
        _what.Text = (b.AppName ?? "") + " · " + (b.Title ?? "");
        _words.Text = "";
    }

    void Next(bool teach)
    {
        if (_at >= _blocks.Count) return;
        var kw = _words.Text.Trim();
        if (teach && kw.Length > 0) { _stamp(_blocks[_at].Id, kw); Taught++; }
        ShowItem(_at + 1);
    }
}
