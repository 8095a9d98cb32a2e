using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Recall;

/// <summary>One song picked on YouTube during a song-pick session: its link, the name shown
/// until its details arrive, and the folder its MP3 downloads into. Copies made with `with`
/// share one download, so its result is seen through any of them.</summary>
public sealed record PickedSong(string Url, string Title, string Dir)
{
    public sealed class Fetch
    {
        public bool? Ok;
        public string? Mp3;
        public string? Why;
        public bool Started;
    }

    public YouTubeAudio.SongMeta? Meta { get; init; }
    public Fetch Download { get; } = new();
    public bool? Ok => Download.Ok;
    public string? Mp3 => Download.Mp3;
    /// <summary>A known, fixable reason the download failed (null when it went well or no reason is known).</summary>
    public string? Why => Download.Why;

    /// <summary>Starts the MP3 download once; <paramref name="status"/> hears its progress.</summary>
    public void StartDownload(Action<string> status)
    {
        lock (Download) { if (Download.Started) return; Download.Started = true; }
        _ = Task.Run(async () =>
        {
            try
            {
                var (path, _) = await YouTubeAudio.DownloadAsync(Url, Dir, status);
                Download.Mp3 = path;
                Download.Ok = true;
                status("✓ ready");
            }
            catch (Exception ex)
            {
                Download.Why = YouTubeAudio.DiagnoseFixable(ex.Message);
                Download.Ok = false;
                Log.Write($"[songs] {Url}: {ex.Message}");
                status("✗ " + (Download.Why ?? "YouTube wouldn't hand it over"));
            }
        });
    }
}

/// <summary>The song-pick session's stack: one row per picked song (name, artist, art, download
/// state, ✕ to drop it), and "Keep these" to finish. Opens at the work area's bottom right.</summary>
public sealed class SongTray : Window
{
    /// <summary>The most songs one session takes.</summary>
    public const int Max = 12;

    public Action<string>? OnRemove { get; set; }
    public Action? OnCommit { get; set; }

    sealed class Row
    {
        public Border Root = null!;
        public Image Art = null!;
        public TextBlock Name = null!, Sub = null!, State = null!;
    }

    readonly Dictionary<string, Row> _rows = new();
    readonly StackPanel _list = new();
    readonly TextBlock _head = new() { FontSize = 12, FontWeight = FontWeights.Black, Foreground = Brushes.White, Margin = new Thickness(2, 0, 0, 8) };
    Window? _preview;

    public SongTray()
    {
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false; Width = 340; SizeToContent = SizeToContent.Height;
        var keep = new Button { Content = "✓ Keep these songs", Padding = new Thickness(12, 5, 12, 6), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        keep.Click += (_, _) => OnCommit?.Invoke();
        var body = new StackPanel();
        body.Children.Add(_head);
        body.Children.Add(_list);
        body.Children.Add(keep);
        Content = new Border { Child = body, Padding = new Thickness(12), CornerRadius = new CornerRadius(14), Background = Ui.Brush("#F01A2433"), BorderBrush = Ui.Brush("#2B3A52"), BorderThickness = new Thickness(1) };
        Loaded += (_, _) => Place();
        SizeChanged += (_, _) => Place();
        Paint();
    }

    void Place()
    {
        var wa = SystemParameters.WorkArea;
        Left = wa.Right - ActualWidth - 12;
        Top = wa.Bottom - ActualHeight - 12;
    }

    void Paint() => _head.Text = _rows.Count == 0 ? "🎵 CLICK SONGS ON YOUTUBE" : $"🎵 {_rows.Count} OF {Max} SONGS";

    /// <summary>A picked song gets its row, and its download starts.</summary>
    public void Add(PickedSong pick)
    {
        if (_rows.ContainsKey(pick.Url)) return;
        var r = new Row
        {
            Art = new Image { Width = 40, Height = 40, Stretch = Stretch.UniformToFill, Margin = new Thickness(0, 0, 8, 0) },
            Name = new TextBlock { Text = pick.Title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis },
            Sub = new TextBlock { FontSize = 11, Foreground = Ui.Brush("#8FA3BF"), TextTrimming = TextTrimming.CharacterEllipsis },
            State = new TextBlock { Text = "waiting…", FontSize = 11, Foreground = Ui.Brush("#F5A524") }
        };
        var x = new TextBlock { Text = "✕", FontSize = 13, Foreground = Ui.Brush("#FFB4AC"), Cursor = Cursors.Hand, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = "Leave this song out" };
        var url = pick.Url;
        x.MouseLeftButtonUp += (_, e) => { e.Handled = true; OnRemove?.Invoke(url); Remove(url); };
        var text = new StackPanel();
        text.Children.Add(r.Name); text.Children.Add(r.Sub); text.Children.Add(r.State);
        var dock = new DockPanel();
        DockPanel.SetDock(r.Art, Dock.Left); DockPanel.SetDock(x, Dock.Right);
        dock.Children.Add(r.Art); dock.Children.Add(x); dock.Children.Add(text);
        r.Root = new Border { Child = dock, Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 4), CornerRadius = new CornerRadius(8), Background = Ui.Brush("#1E2A3D") };
        _rows[url] = r;
        _list.Children.Add(r.Root);
        Paint();
        pick.StartDownload(s => Dispatcher.BeginInvoke(() => r.State.Text = s));
    }

    /// <summary>The song's details arrived: its name, artist and (when given) its cover.</summary>
    public void ApplyMeta(string url, string title, string? artist, string? track, string? channel, byte[]? thumbPng)
    {
        if (!_rows.TryGetValue(url, out var r)) return;
        r.Name.Text = track ?? title;
        r.Sub.Text = artist ?? channel ?? "";
        if (thumbPng is { Length: > 0 }) r.Art.Source = Decode(thumbPng);
    }

    /// <summary>A cleaner still for the song: shown from the plain file before it is put away.</summary>
    public void ApplySongArt(string url, string stillPath, string encryptedPath)
    {
        if (!_rows.TryGetValue(url, out var r) || !File.Exists(stillPath)) return;
        try { r.Art.Source = Decode(File.ReadAllBytes(stillPath)); } catch { }
    }

    public void Remove(string url)
    {
        if (!_rows.Remove(url, out var r)) return;
        _list.Children.Remove(r.Root);
        Paint();
    }

    /// <summary>A small "queued" card where the song was clicked.</summary>
    public void ShowPreview(string url, double x, double y, object? frame = null)
    {
        PopPreview(false);
        var name = _rows.TryGetValue(url, out var r) ? r.Name.Text : "♪";
        _preview = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, Topmost = true, ShowInTaskbar = false,
            ShowActivated = false, SizeToContent = SizeToContent.WidthAndHeight, Left = x, Top = y, IsHitTestVisible = false,
            Content = new Border
            {
                Padding = new Thickness(10, 5, 10, 6), CornerRadius = new CornerRadius(10), Background = Ui.Brush("#E01A2433"),
                Child = new TextBlock { Text = "🎵 queued · " + name, Foreground = Brushes.White, FontSize = 12 }
            }
        };
        _preview.Show();
        var p = _preview;
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.4) };
        t.Tick += (_, _) => { t.Stop(); if (ReferenceEquals(_preview, p)) PopPreview(true); };
        t.Start();
    }

    /// <summary>Takes the "queued" card away (with a short fade when <paramref name="fade"/>).</summary>
    public void PopPreview(bool fade)
    {
        var p = _preview;
        _preview = null;
        if (p == null) return;
        if (!fade) { p.Close(); return; }
        var a = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
        a.Completed += (_, _) => p.Close();
        p.BeginAnimation(OpacityProperty, a);
    }

    /// <summary>Fades the tray out and closes it.</summary>
    public void CloseSmooth()
    {
        PopPreview(false);
        var a = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
        a.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, a);
    }

    static BitmapImage? Decode(byte[] png)
    {
        try
        {
            var b = new BitmapImage();
            b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad; b.StreamSource = new MemoryStream(png); b.DecodePixelWidth = 80; b.EndInit(); b.Freeze();
            return b;
        }
        catch { return null; }
    }
}
