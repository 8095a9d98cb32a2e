using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recall;

/// <summary>
/// The little pop-up that asks "what are you about to keep?" after a
/// capture. Pre-filled with Recall's best guess (KeywordSuggest) and fully
/// editable — the user can change, add, or clear anything; it's their call
/// and it's never saved behind their back.
///
/// Nothing is written until they confirm. WF#74: the keywords are how
/// this finds it later, so the user steers them.
///
/// Usage: construct it (or use ForPage), ShowDialog() — true means save with
/// Keywords and SelectedChainId; Cancel/Escape means don't save at all.
/// </summary>
public sealed class KeywordDialog : Window
{
    private readonly TextBox   _box;
    private readonly TextBlock _chainLabel;
    /// <summary>
    /// The field starts at the caller's chain and changes only when the user picks from the list;
    /// SelectedChainId reports it.
    /// </summary>
    private long               _chainId;
    public string Keywords => _box.Text.Trim();
    public long SelectedChainId => _chainId;

    /// <summary>The pop-up appearing for a captured page: a bigger screenshot, the page's base
    /// domain (or its title), the keyword field and the chain picker.</summary>
    public static KeywordDialog ForPage(string pageTitle, string url, string? shotPath, string suggested, IReadOnlyList<ChainPick> chains, long chainId)
        => new(BaseDomain(url) ?? pageTitle, shotPath, null, suggested, chains, chainId);

    public KeywordDialog(string headline, string? shotPath, string? bodyText, string suggested,
                         IReadOnlyList<ChainPick> chains, long chainId)
{
_chainId = chainId;
// If the chain id matches no entry, the label reads "today" while the id stays unchanged.
_chainLabel = new TextBlock {
Text = chains.FirstOrDefault(c => c.Id == chainId)?.Title ?? "today",
Foreground = Brushes.White, FontSize = 14.5, FontWeight = FontWeights.SemiBold,
VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
MaxWidth = 340 };


        // Sized off the current monitor so every capture opens at the same, predictable shape.
        var wa = SystemParameters.WorkArea;
        // Both preview dimensions are 60% of the work area; on a 1920×1040 work area that gives a
        // 1152×624 slot and a window width of 1200.
        double shotW = wa.Width * 0.60;
        double shotH = wa.Height * 0.60;

        Title                 = "ZalveMex — keywords";
        // The extra 48 covers the frame's 20+20 horizontal padding, its 1+1 border and a little
        // slack, so the screenshot keeps its full width.
        Width                 = shotW + 48;
        // Only the height follows the content; the width stays pinned to the screenshot so that
        // long keywords wrap instead of widening the window.
        SizeToContent         = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowStyle           = WindowStyle.None;
        ResizeMode            = ResizeMode.NoResize;
        // Transparency with no window style lets the rounded frame and its drop shadow show
        // without a square system border around them.
        AllowsTransparency    = true;
        Background            = Brushes.Transparent;
        Topmost               = true;

        var frame = new Border {
            Background      = Brush("#121A28"),
            CornerRadius    = new CornerRadius(16),
            BorderBrush     = Brush("#2B3B54"),
            BorderThickness = new Thickness(1),
            Padding         = new Thickness(20, 16, 20, 18),
            Effect = new System.Windows.Media.Effects.DropShadowEffect {
                Color = Colors.Black, Opacity = 0.45, BlurRadius = 28, ShadowDepth = 8 },
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock {
            Text = headline, Foreground = Brush("#E1662B"),   // warm accent — this is the subject
            FontSize = 21, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 0, 2, 10) });

        // The page, bigger. Screenshot if we have one — it's the fastest way for the
        // user to recognise what they just did — else the captured main text.
        var shotBox = new Border {
            Height          = shotH,
            Background      = Brush("#0A1018"),
            CornerRadius    = new CornerRadius(10),
            BorderBrush     = Brush("#243349"),
            BorderThickness = new Thickness(1),
            ClipToBounds    = true,
        };
        // The bitmap is decoded no wider than the preview slot, so a missing or unreadable path
        // falls through to the body text or the placeholder.
        BitmapSource? bmp = string.IsNullOrEmpty(shotPath) || !System.IO.File.Exists(shotPath) ? null
            : ShotCrypto.LoadBitmapMax(shotPath, (int)shotW);
        if (bmp is not null)
        {
            shotBox.Child = new Image { Source = bmp, Stretch = System.Windows.Media.Stretch.Uniform };
        }
        else if (!string.IsNullOrWhiteSpace(bodyText))
        {
            shotBox.Child = new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(16, 12, 16, 12),
                Content = new TextBlock {
                    Text = bodyText, Foreground = Brush("#DCE7F5"),
                    FontSize = 15, LineHeight = 23, TextWrapping = TextWrapping.Wrap },
            };
        }
        else
        {
            shotBox.Child = new TextBlock {
                Text = "(nothing to show)", Foreground = Brush("#55657C"), FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        stack.Children.Add(shotBox);

        _box = new TextBox {
            Text            = suggested,
            FontSize        = 15,
            Background      = Brushes.White,          // always a white plate behind dark ink — one coherent look in both themes
            Foreground      = Brush("#16202E"),
            CaretBrush      = Brush("#16202E"),
            BorderBrush     = Brush("#3A4C69"),
            BorderThickness = new Thickness(1),
            Padding         = new Thickness(11, 9, 11, 9),
            Margin          = new Thickness(0, 14, 0, 0),
            TextWrapping    = TextWrapping.Wrap,
            AcceptsReturn   = false,
            SpellCheck      = { IsEnabled = true },
        };
        // Enter is marked handled before committing, so the default button's own Enter handling
        // cannot fire a second commit.
        _box.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; Commit(true); }
        };
        stack.Children.Add(_box);

        stack.Children.Add(BuildChainRow(chains));   // "SAVING TO ⛓ {chain} ▾" — pick where this lands (WF#60)

        stack.Children.Add(new TextBlock {
            Text = "Change or Add any keywords?", Foreground = Brush("#DCE7F5"),
            FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 11, 2, 0) });
        stack.Children.Add(new TextBlock {
            Text       = "These are what will find this later — Enter to save.",
            Foreground = Brush("#8698B3"), FontSize = 14, Margin = new Thickness(2, 4, 2, 0) });

        var row = new StackPanel {
            Orientation         = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin              = new Thickness(0, 14, 0, 0),
        };
        row.Children.Add(Ui.Btn("Cancel", "#243349", "#AFC0D6", () => Commit(false)));
        row.Children.Add(Ui.Btn("Save To Chain", "#2F6FE4", "#FFFFFF", () => Commit(true), isDefault: true));
        stack.Children.Add(row);

        frame.Child   = stack;
        Content       = frame;
        // The dialog is topmost and is forced into the foreground on load, so typing goes straight
        // into the keyword box, whose text is pre-selected and replaced by the first keystroke.
        Loaded       += (_, _) => { Interop.ForceForeground(new System.Windows.Interop.WindowInteropHelper(this).Handle); Activate(); _box.Focus(); _box.SelectAll(); };
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // Escape closes without saving; base handling still runs afterwards.
        if (e.Key == System.Windows.Input.Key.Escape) Commit(false);
        base.OnKeyDown(e);
    }

    private void Commit(bool save)
    {
        Log.Write($"KeywordDialog: commit save={save} text=\"{_box.Text.Trim()}\"");
        // Setting DialogResult closes the window and ends ShowDialog with this value, so each path
        // must call Commit exactly once.
        DialogResult = save;
    }

    /// <summary>"[⛓ icon] {chain} [▾]" — opens a popup list of the available chains (WF#60). The
    /// list's SelectedItem starts at the current chain, so the user's pick sticks across reopens.</summary>
    private UIElement BuildChainRow(IReadOnlyList<ChainPick> chains)
    {
var chevron = new TextBlock { Text = "▾", Foreground = Brush("#7FA6DC"), FontSize = 14,
VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, -2, 0, 0) };
var inner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
inner.Children.Add(new TextBlock { Text = "⛓", Foreground = Brush("#7FA6DC"), FontSize = 14,
VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
inner.Children.Add(_chainLabel);
inner.Children.Add(chevron);
var trigger = new Border {
            Background = Brush("#1B2940"), BorderBrush = Brush("#2F6FE4"), BorderThickness = new Thickness(1.4),
            CornerRadius = new CornerRadius(9), Padding = new Thickness(13, 8, 13, 8),
Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
Child = inner,
};
var list = new ListBox {
Background = Brushes.Transparent, BorderThickness = new Thickness(0),
Foreground = Brushes.White, MaxHeight = 300, Width = 380,
};
foreach (var c in chains) list.Items.Add(c);
list.DisplayMemberPath = "Title";
// The selection is set before the SelectionChanged handler is attached, so the initial pick does
// not close the popup or rewrite the label.
list.SelectedItem = chains.FirstOrDefault(c => c.Id == _chainId);
// Quiet dark-pill item styling (matches the rest of the dialog's palette) — overrides the
// default light ListBoxItem template so hover/selected show as soft pills.
try {
// The item style is cosmetic, so a parse failure is only logged and the list keeps its default
// item look.
list.ItemContainerStyle = (Style)System.Windows.Markup.XamlReader.Parse(
@"<Style TargetType=""ListBoxItem""
       xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
       xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <Setter Property=""Padding"" Value=""12,9""/>
  <Setter Property=""Foreground"" Value=""#DCE7F5""/>
  <Setter Property=""FontSize"" Value=""14.5""/>
  <Setter Property=""Template"">
    <Setter.Value>
      <ControlTemplate TargetType=""ListBoxItem"">
        <Border x:Name=""pill"" Background=""Transparent"" CornerRadius=""8""
                Padding=""{TemplateBinding Padding}"" Margin=""2,1"">
          <ContentPresenter/>
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property=""IsMouseOver"" Value=""True"">
            <Setter TargetName=""pill"" Property=""Background"" Value=""#1E2E48""/>
          </Trigger>
          <Trigger Property=""IsSelected"" Value=""True"">
            <Setter TargetName=""pill"" Property=""Background"" Value=""#2F6FE4""/>
            <Setter Property=""Foreground"" Value=""White""/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>");
} catch (Exception ex) { Log.Write("KeywordDialog chain-list style failed (cosmetic): " + ex.Message); }
var popup = new System.Windows.Controls.Primitives.Popup {
PlacementTarget = trigger, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
VerticalOffset = 6, AllowsTransparency = true, StaysOpen = false,
PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
Child = new Border {
Background = Brush("#16202E"), BorderBrush = Brush("#2F6FE4"), BorderThickness = new Thickness(1),
CornerRadius = new CornerRadius(12), Padding = new Thickness(6), Margin = new Thickness(0, 0, 14, 14),
Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, Opacity = 0.5, BlurRadius = 22, ShadowDepth = 6 },
Child = list,
},
};
trigger.MouseLeftButtonUp += (_, _) => popup.IsOpen = !popup.IsOpen;
list.SelectionChanged += (_, _) => {
// A cleared selection is ignored, so the chain never becomes unset.
if (list.SelectedItem is not ChainPick pick) return;
_chainId = pick.Id; _chainLabel.Text = pick.Title;
popup.IsOpen = false;
};
return new StackPanel {
Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
Margin = new Thickness(0, 13, 0, 0),
Children = {
new TextBlock { Text = "SAVING TO", Foreground = Brush("#6C7F99"), FontSize = 11.5, FontWeight = FontWeights.SemiBold,
VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 11, 0) },
trigger,
},
};
    }

    private static string? BaseDomain(string? url)
    {
if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
var h = uri.Host; if (h.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) h = h[4..];
var parts = h.Split('.');
// Hosts under a two-letter second-level label such as "co" or "ac" keep three labels:
// "news.bbc.co.uk" gives "bbc.co.uk", while "docs.example.org" gives "example.org".
if (parts.Length > 2) { var two = parts[^2]; var third = two is "co" or "ac" or "com" or "net" or "org" or "gov" or "edu"; h = string.Join('.', parts[^(third ? 3 : 2)..]); }
return h.Length > 0 ? h : null;
    }

    private static SolidColorBrush Brush(string hex) => Ui.Brush(hex);

    /// <summary>A selectable chain target for the picker.</summary>
    public sealed record ChainPick(long Id, string Title);
}
