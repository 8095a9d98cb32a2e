using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recall;

/// <summary>A plain reader for a PDF: its pages rendered one under another, filled in as they
/// arrive (the first ten at once, the rest when scrolled near).</summary>
public sealed class PdfWindow : Window
{
    const int PageW = 1100, Batch = 10;
    readonly StackPanel _pages = new() { Margin = new Thickness(16) };
    readonly ScrollViewer _scroll;
    string? _path;
    int _next, _count = -1;
    bool _busy;

    public PdfWindow()
    {
        Width = 900; Height = 1000; Background = Ui.Brush("#2B2F36");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _scroll = new ScrollViewer { Content = _pages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _scroll.ScrollChanged += (_, _) =>
        {
            if (_scroll.VerticalOffset + _scroll.ViewportHeight > _scroll.ExtentHeight - 1500) _ = MoreAsync();
        };
        Content = _scroll;
    }

    /// <summary>Shows the PDF at <paramref name="path"/> under <paramref name="title"/>.</summary>
    public void View(string title, string path)
    {
        Title = string.IsNullOrWhiteSpace(title) ? Path.GetFileName(path) : title;
        _path = path; _next = 0; _count = -1;
        _pages.Children.Clear();
        if (!File.Exists(path))
        {
            _pages.Children.Add(new TextBlock { Text = "That PDF isn't on this PC any more.", Foreground = Brushes.White, FontSize = 15 });
            return;
        }
        _ = MoreAsync();
    }

    async Task MoreAsync()
    {
        if (_busy || _path == null || (_count >= 0 && _next >= _count)) return;
        _busy = true;
        try
        {
            var path = _path;
            var from = _next;
            _count = await PdfPreview.RenderPagesAsync(path, Enumerable.Range(from, Batch), PageW, (i, png) =>
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(png);
                bmp.EndInit();
                bmp.Freeze();
                _pages.Children.Add(new Border
                {
                    Background = Brushes.White, Margin = new Thickness(0, 0, 0, 14), HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new Image { Source = bmp, Stretch = Stretch.Uniform, MaxWidth = PageW }
                });
                return Task.CompletedTask;
            });
            _next = from + Batch;
            if (_count == 0 && _pages.Children.Count == 0)
                _pages.Children.Add(new TextBlock { Text = "This PDF couldn't be opened.", Foreground = Brushes.White, FontSize = 15 });
        }
        finally { _busy = false; }
    }
}
