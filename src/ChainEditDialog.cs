/*
 * A borderless WPF dialog, built entirely in code, that edits a chain's name and optional email
 * address and, when asked, where a new chain opens. The caller constructs it, shows it, and
 * afterwards reads Accepted, NewName, CustomerEmail, IsCustomer and OpenOnStage. Only the OK
 * button or Enter with a non-blank name set Accepted. Escape, Cancel and losing activation close
 * the window without setting it. The placement cards write OpenOnStage directly and are repainted
 * from it, so that property is the single source of the choice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using Brushes = System.Windows.Media.Brushes;
using TextBox = System.Windows.Controls.TextBox;
using Color = System.Windows.Media.Color;
using Orientation = System.Windows.Controls.Orientation;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Cursors = System.Windows.Input.Cursors;

namespace Recall;

/// <summary>
/// Settings for a chain: its NAME and, optionally, the EMAIL address it belongs
/// to.
///
/// IsCustomer follows the address: a chain either belongs to a customer, and so
/// has an address, or it does not. Setting the address sets this.
/// </summary>
public sealed class ChainEditDialog : Window
{
    /// <summary>
    /// Seeded from the constructor's title. It is read back through NewName, never directly by
    /// callers.
    /// </summary>
    readonly TextBox _name;
    readonly TextBox _email;

    /// <summary>
    /// Whether a newly-opened chain also tears the card onto the SECOND stage.
    /// A standalone toggle did not get used in practice, so choosing where a chain
    /// opens is part of creating one instead.
    /// </summary>
    public bool OpenOnStage { get;                         private set; }
    /// <summary>
    /// Stays false on every close path except an accepted OK or Enter, so callers should check it
    /// before trusting the other properties.
    /// </summary>
    public bool Accepted { get;                         private set; }

    /// <summary>
    /// Trimmed on each read, so "  Q3 deal " comes back as "Q3 deal". A blank or whitespace-only
    /// box reads as empty, which blocks acceptance.
    /// </summary>
    public string NewName => _name.Text.Trim();
    /// <summary>
    /// Whitespace-only input collapses to null, not an empty string. For example "   " gives null,
    /// which makes IsCustomer false.
    /// </summary>
    public string CustomerEmail => _email.Text.Trim().Length > 0 ? _email.Text.Trim() : null;
    /// <summary>
    /// Derived on each read rather than stored, so it cannot drift from the address box.
    /// </summary>
    public bool IsCustomer => CustomerEmail != null;

    /// <summary>
    /// header is used both as the window title and as the heading text. A null email shows as an
    /// empty box. askWhere adds the placement row.
    /// </summary>
    public ChainEditDialog(string title, bool isCustomer, string email,
                           string header = "Chain settings", bool askWhere = false)
    {
        _name = new TextBox
        {
            FontSize = 16, FontWeight = FontWeights.SemiBold, Padding = new Thickness(10, 8, 10, 8),
            BorderThickness = new Thickness(1.2),
            Background = Ui.Brush("#1B2536"), Foreground = Ui.Brush("#E8EDF4"),
            BorderBrush = Ui.Brush("#33507A"), CaretBrush = Ui.Brush("#E8EDF4"),
        };
        _email = new TextBox
        {
            FontSize = 13.5, Padding = new Thickness(9, 7, 9, 7),
            BorderThickness = new Thickness(1.2),
            Background = Ui.Brush("#1B2536"), Foreground = Ui.Brush("#E8EDF4"),
            BorderBrush = Ui.Brush("#33507A"), CaretBrush = Ui.Brush("#E8EDF4"),
        };

        Title = header;
        // WPF only permits AllowsTransparency with WindowStyle.None. The transparent background
        // lets just the rounded frame and its shadow show.
        WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = Brushes.Transparent;
        // Height follows content, so the optional placement row grows the window while the width
        // stays fixed.
        ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.Height; Width = 470;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _name.Text = title;
        _email.Text = email ?? "";

        var stack = new StackPanel();

        // ---- header band ---------------------------------------------------
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new TextBlock
        {
            Text = "⛓", FontSize = 17,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        });
        head.Children.Add(new TextBlock
        {
            Text = header, FontSize = 16.5, FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush("#E8EDF4"), VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(head);
        stack.Children.Add(new Border
        {
            Width = 64, Height = 3, CornerRadius = new CornerRadius(1.5),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(1, 8, 0, 16),
            Background = new LinearGradientBrush(Color.FromRgb(0x2D, 0x6C, 0xDF),
                                                 Color.FromRgb(0xE1, 0x66, 0x2B), 0),
        });

        // ---- fields --------------------------------------------------------
        stack.Children.Add(SectionLabel("NAME"));
        stack.Children.Add(_name);
        stack.Children.Add(SectionLabel("ASSOCIATE AN EMAIL — optional · emails sent from this chain go to it", 16));
        stack.Children.Add(_email);

        // ---- where the new chain opens ------------------------------------
        // Only asked when the caller wants it: a rename has nowhere to go.
        if (askWhere)
        {
            stack.Children.Add(SectionLabel("WHERE DOES IT OPEN?", 16));
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // Declared before the local functions so PaintChoice can capture them. They stay null
            // until both cards exist, which is why PaintChoice returns early until then.
            Border active = null;
            Border stage = null;

            // The chosen place is lit, the other dimmed.
            void PaintChoice()
            {
                if (active == null || stage == null) return;
                // With OpenOnStage at its default false, the ACTIVE card is lit and SECOND STAGE
                // is dimmed.
                var on = OpenOnStage ? stage : active;
                var off = OpenOnStage ? active : stage;
                on.Background = Ui.Brush("#1D3358"); on.BorderBrush = Ui.Brush("#2D6CDF");
                // The casts rely on the layout Choice builds: the card's child is a horizontal
                // StackPanel whose index 1 is the label text. Changing that order breaks the
                // recolouring.
                off.Background = Ui.Brush("#1B2536"); off.BorderBrush = Ui.Brush("#33507A");
                ((TextBlock)((StackPanel)on.Child).Children[1]).Foreground = Ui.Brush("#E8EDF4");
                ((TextBlock)((StackPanel)off.Child).Children[1]).Foreground = Ui.Brush("#7E92B0");
            }

            // stageOne is the value the card writes into OpenOnStage when clicked, so ACTIVE
            // passes false and SECOND STAGE passes true.
            Border Choice(string glyph, string text, string sub, bool stageOne)
            {
                var inner = new StackPanel { Orientation = Orientation.Horizontal };
                inner.Children.Add(new TextBlock
                {
                    Text = glyph, FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0),
                });
                // This label must stay second in inner, because PaintChoice finds it by position
                // to recolour it.
                inner.Children.Add(new TextBlock
                {
                    Text = text, FontSize = 12.5, FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                var card = new Border
                {
                    CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1.4),
                    Padding = new Thickness(14, 9, 16, 9), Margin = new Thickness(0, 0, 9, 0),
                    Cursor = Cursors.Hand, ToolTip = sub,
                };
                card.Child = inner;
                // The click is marked handled, then the stored choice is updated and both cards
                // are repainted together.
                card.MouseLeftButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    OpenOnStage = stageOne;
                    PaintChoice();
                };
                return card;
            }

            active = Choice("⛓", "ACTIVE",       "the card at the top — where new chains have always opened", false);
            stage = Choice("⛓⛓", "SECOND STAGE", "the stage below, so the chain you were on stays where it is", true);
            row.Children.Add(active);
            row.Children.Add(stage);
            // Paints the starting state before any click, so the default choice is visible at
            // once.
            PaintChoice();
            stack.Children.Add(row);
        }

        // ---- buttons -------------------------------------------------------
        var btns = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 2, Margin = new Thickness(0, 20, 0, 0) };
        // Refuses a blank name by refocusing the box and keeping the dialog open. Otherwise it
        // marks the dialog accepted before closing.
        var ok = Ui.Btn("OK", "#0E9F6E", "#FFFFFF", () =>
        {
            if (NewName.Length == 0) { _name.Focus(); return; }
            Accepted = true; Close();
        }, true);
        ok.Margin = new Thickness(0, 0, 5, 0);
        // Close is passed as the action, so Cancel ends the dialog with Accepted left false.
        var cancel = Ui.Btn("CANCEL", "#243349", "#AFC0D6", Close, false);
        cancel.Margin = new Thickness(5, 0, 0, 0);
        btns.Children.Add(ok); btns.Children.Add(cancel);
        stack.Children.Add(btns);

        // ---- frame ---------------------------------------------------------
        var frame = new Border
        {
            Background = Ui.Brush("#121A28"), CornerRadius = new CornerRadius(14),
            BorderBrush = Ui.Brush("#2B3B54"), BorderThickness = new Thickness(1.2),
            Padding = new Thickness(22, 17, 22, 20), Margin = new Thickness(12),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
                { Color = Colors.Black, Opacity = .45, BlurRadius = 22, ShadowDepth = 5 },
            Child = stack,
        };
        Content = frame;

        // Selecting all lets typing replace the existing name outright on open.
        Loaded += (_, _) => { _name.Focus(); _name.SelectAll(); };

        // Click outside (or alt-tab away) ends the prompt.
        Deactivated += (_, _) => { if (IsLoaded) Dispatcher.BeginInvoke(new Action(() =>
        {
            // The close is queued at Background priority, so OK, Escape or Cancel may have closed
            // the window before this runs. This check stops a second Close.
            if (!IsLoaded) return;   // deferred: may already be gone
            // When Interop.GetForeground returns null, the owner is activated before closing, so
            // activation has a window to return to.
            if (Interop.GetForeground() == null) Owner?.Activate();
            Close();
        }), System.Windows.Threading.DispatcherPriority.Background); };
        // The keyboard mirrors the buttons. Escape acts as Cancel and Enter applies the same
        // blank-name rule as OK.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
            if (e.Key == Key.Enter)
            {
                if (NewName.Length == 0) { _name.Focus(); return; }
                Accepted = true; Close();
            }
        };
    }

    /// <summary>
    /// Shared by all section headings. topMargin spaces later sections, for example 16 above the
    /// email field, while the first label sits flush at 0.
    /// </summary>
    internal static TextBlock SectionLabel(string t, double topMargin = 0) => new TextBlock
    {
        Text = t, FontSize = 10.5, FontWeight = FontWeights.Bold,
        Foreground = Ui.Brush("#7E92B0"), Margin = new Thickness(1, topMargin, 0, 6),
    };
}
