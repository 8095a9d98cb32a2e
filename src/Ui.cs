using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recall;

/// <summary>Small shared helpers for the windows the app builds in code: brushes, buttons, images.</summary>
public static class Ui
{
    static readonly ConcurrentDictionary<string, SolidColorBrush> Brushes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A frozen (thread-safe, shared) brush for "#RRGGBB", "#AARRGGBB", "#RGB" or a colour name.</summary>
    public static SolidColorBrush Brush(string hex) => Brushes.GetOrAdd(hex ?? "Transparent", h =>
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h));
        b.Freeze();
        return b;
    });

    /// <summary>The colour font for emoji glyphs.</summary>
    public static readonly FontFamily EmojiFont = new("Segoe UI Emoji");

    /// <summary>A flat rounded button in the app's dialog style. <paramref name="accent"/> /
    /// <paramref name="primary"/> mark the main action (bold, answers Enter); <paramref name="isDefault"/>
    /// only makes it answer Enter.</summary>
    public static Button Btn(string text, string bg, string fg, Action onClick,
        bool accent = false, bool isDefault = false, bool primary = false)
    {
        var face = new FrameworkElementFactory(typeof(Border));
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        face.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        face.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        face.AppendChild(content);

        var normal = Brush(bg);
        var hover = new SolidColorBrush(Lighten(normal.Color, 0.12));
        hover.Freeze();
        var b = new Button
        {
            Content = text,
            Background = normal,
            Foreground = Brush(fg),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(18, 8, 18, 8),
            Margin = new Thickness(4, 0, 4, 0),
            MinWidth = 90,
            FontSize = 14,
            FontWeight = accent || primary ? FontWeights.Bold : FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            IsDefault = accent || primary || isDefault,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = face },
        };
        b.MouseEnter += (_, _) => b.Background = hover;
        b.MouseLeave += (_, _) => b.Background = normal;
        b.Click += (_, _) => onClick();
        return b;
    }

    static Color Lighten(Color c, double by) => Color.FromArgb(c.A,
        (byte)(c.R + (255 - c.R) * by), (byte)(c.G + (255 - c.G) * by), (byte)(c.B + (255 - c.B) * by));

    /// <summary>Loads a picture decoded at <paramref name="decodeWidth"/> pixels wide (0 = full size),
    /// read whole so the file is not kept open. Safe off the UI thread; the caller freezes it.</summary>
    public static BitmapSource ImageFromFile(string path, int decodeWidth)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
        bmp.UriSource = new Uri(Path.GetFullPath(path));
        bmp.EndInit();
        return bmp;
    }
}
