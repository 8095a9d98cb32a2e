using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recall;

/// <summary>Picture checks on saved stills.</summary>
internal static class User32Shot
{
    /// <summary>True when the picture is (nearly) one flat colour — a placeholder, not a picture:
    /// 97% of sampled pixels within a small distance of the first.</summary>
    public static bool IsSolidPngShape(string path)
    {
        try
        {
            var frame = BitmapDecoder.Create(new Uri(path), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            var bmp = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            var px = new byte[w * h * 4];
            bmp.CopyPixels(px, w * 4, 0);
            int step = Math.Max(1, w * h / 4000), same = 0, n = 0;
            int r0 = px[2], g0 = px[1], b0 = px[0];
            for (int i = 0; i < w * h; i += step, n++)
            {
                int o = i * 4;
                if (Math.Abs(px[o + 2] - r0) + Math.Abs(px[o + 1] - g0) + Math.Abs(px[o] - b0) <= 24) same++;
            }
            return n > 0 && same >= n * 0.97;
        }
        catch { return false; }
    }
}

/// <summary>A photo for the memory constellation: decoded small; favourites keep their colour,
/// the rest come back in grey, like older memories.</summary>
internal static class GradedMemory
{
    public static ImageSource? Pick(string path, bool favourite)
    {
        if (!File.Exists(path)) return null;
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.UriSource = new Uri(path);
        bi.DecodePixelWidth = 480;
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.EndInit();
        bi.Freeze();
        if (favourite) return bi;
        var grey = new FormatConvertedBitmap(bi, PixelFormats.Gray8, null, 0);
        grey.Freeze();
        return grey;
    }
}

/// <summary>Picks the font stage titles are set in: every installed family, each shown with the sample.</summary>
internal static class StageFontPicker
{
    public static void Show(Window owner, string sample, string current, Action<string> picked)
    {
        var w = new Window
        {
            Owner = owner, Title = "Stage title font", Width = 560, Height = 620,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.CanResize,
        };
        var list = new ListBox();
        foreach (var f in Fonts.SystemFontFamilies.OrderBy(f => f.Source))
        {
            var item = new ListBoxItem
            {
                Tag = f.Source, ToolTip = f.Source, Padding = new Thickness(8, 4, 8, 4),
                Content = new TextBlock { Text = sample, FontFamily = f, FontSize = 20 },
            };
            list.Items.Add(item);
            if (f.Source == current) list.SelectedItem = item;
        }
        list.MouseDoubleClick += (_, _) => { if (list.SelectedItem is ListBoxItem li) { picked((string)li.Tag); w.Close(); } };
        list.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter && list.SelectedItem is ListBoxItem li) { picked((string)li.Tag); w.Close(); } };
        w.Content = list;
        w.Loaded += (_, _) => list.ScrollIntoView(list.SelectedItem);
        w.Show();
    }
}
