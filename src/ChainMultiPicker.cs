/*
 * Shows a borderless modal dialog where the user ticks any number of chains and gets back their
 * ids. Ask builds the dialog and reads the result after ShowDialog returns. The set of ticked ids
 * lives in _sel, apart from the row visuals. Typing in the filter box rebuilds the rows from the
 * stored list, and each rebuilt row reads _sel, so ticks survive filtering. Clicking a row toggles
 * its id and refreshes that row and the confirm button, and Commit copies the set out and closes
 * with a true result. The move flag only switches the accent colours and wording.
 */
namespace Recall;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// A translucent dark dialog (matching the rest of the app) that multi-picks CHAINS —
/// a checkbox list for Move > Multiple / Copy > Multiple. The filter box narrows
/// the list as you type.
/// </summary>
public sealed class ChainMultiPicker : Window
{
    /// <summary>
    /// One pickable chain: its id, title, block count and whether it is a recent
    /// one (recent chains are grouped on top).
    /// </summary>
    public sealed record Row(long Id, string Title, int Count, bool Recent);

    // Theme: purple→blue action tones; amber for MOVE.
    private static readonly Color AccentA = Color.FromRgb(143, 123, 255);
    private static readonly Color AccentB = Color.FromRgb(45, 108, 223);
    private static readonly Color MoveA = Color.FromRgb(245, 158, 11);
    private static readonly Color MoveB = Color.FromRgb(217, 119, 6);
    private static readonly Color Ink = Color.FromRgb(232, 238, 246);
    private static readonly Color Sub = Color.FromRgb(139, 151, 166);
    private static readonly Color RowBg = Color.FromRgb(34, 48, 74);
    private static readonly Color RowHover = Color.FromRgb(46, 64, 96);

    /// <summary>
    /// _sel holds the ticked ids and outlives every Rebuild; _list is cleared and refilled on each
    /// Rebuild, and _confirm/_confirmText are repainted by UpdateConfirm.
    /// </summary>
    private readonly bool _move;
    private readonly IReadOnlyList<Row> _rows;
    private readonly HashSet<long> _sel = new();
    private readonly StackPanel _list = new();
    private readonly TextBox _find = new();
    private readonly Border _confirm = new();
    private readonly TextBlock _confirmText = new();

    /// <summary>The picked chain ids (empty when cancelled).</summary>
    public List<long> SelectedChainIds { get; private set; } = new();

    /// <summary>The accent pair for THIS dialog (move = amber, copy = purple→blue).</summary>
    private Color AcA => _move ? MoveA : AccentA;
    private Color AcB => _move ? MoveB : AccentB;

    public static List<long>? Ask(Window owner, bool move, int blockCount, IReadOnlyList<Row> chains)
    {
        var dlg = new ChainMultiPicker(move, blockCount, chains) { Owner = owner };
        // A null result means either a cancel or an empty selection, so callers never receive an
        // empty list.
        if (dlg.ShowDialog() != true || dlg.SelectedChainIds.Count == 0) return null;
        return dlg.SelectedChainIds;
    }

    /// <summary>
    /// Fields are assigned before Rebuild and UpdateConfirm run at the end, because both read
    /// _move, _rows and the accent colours.
    /// </summary>
    private ChainMultiPicker(bool move, int blockCount, IReadOnlyList<Row> chains)
    {
        _move = move;
        _rows = chains;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF only accepts AllowsTransparency alongside WindowStyle.None, which is set just above;
        // together they let the rounded shell's corners and shadow show through.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SizeToContent = SizeToContent.Manual;
        Width = 480;
        Height = 620;

        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };

        // Title — icon, action and the block count in the accent colour.
        var action = move ? "Move" : "Copy";
        var icon = move ? "➡" : "🗐";
        var title = new TextBlock
        {
            FontSize = 21,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Colors.White),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 3)
        };
        title.Inlines.Add(new Run(icon + "  " + action + " "));
        // Pluralises by count: blockCount 1 gives "1 block", 5 gives "5 blocks", coloured with the
        // dialog's first accent.
        title.Inlines.Add(new Run($"{blockCount} block{(blockCount == 1 ? "" : "s")}")
        { Foreground = new SolidColorBrush(AcA) });
        title.Inlines.Add(new Run(move ? " into…" : " into…"));
        root.Children.Add(title);
        root.Children.Add(new TextBlock
        {
            Text = move
                ? "Tick every chain to move them into — they leave the current chain."
                : "Tick every chain to copy them into — they stay where they are too.",
            FontSize = 12, Foreground = new SolidColorBrush(Sub),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14)
        });

        // Find / filter box.
        _find.FontSize = 15; _find.Padding = new Thickness(11, 8, 11, 8);
        _find.Background = new SolidColorBrush(Color.FromRgb(27, 39, 58));
        _find.Foreground = Brushes.White; _find.CaretBrush = new SolidColorBrush(AcA);
        _find.BorderBrush = new SolidColorBrush(Color.FromRgb(58, 75, 104));
        _find.BorderThickness = new Thickness(1.5); _find.Tag = "filter";
        _find.ToolTip = "Filter chains by name";
        // Every keystroke re-renders the whole list through Rebuild.
        _find.TextChanged += (_, _) => Rebuild();
        // The TextBox is swapped for the placeholder grid that wraps it, so the grid, not the box
        // itself, is what joins the layout.
        root.Children.Add(WithPlaceholder(_find, "🔍  Filter chains…"));

        // The checkable chain list (recent first, then the rest).
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 12, 0, 12),
            Height = 400,
            Content = _list
        };
        root.Children.Add(scroll);

        // Confirm — the solid accent pill.
        _confirmText.FontSize = 15; _confirmText.FontWeight = FontWeights.Bold;
        _confirmText.Foreground = Brushes.White;
        _confirmText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        _confirm.CornerRadius = new CornerRadius(12);
        _confirm.Padding = new Thickness(20, 12, 20, 12);
        _confirm.Child = _confirmText;
        _confirm.Cursor = System.Windows.Input.Cursors.Hand;
        var okBtn = new Button
        {
            Content = _confirm,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        // Commit ignores the click while nothing is ticked, so the button does nothing until a
        // chain is picked.
        okBtn.Click += (_, _) => Commit();
        root.Children.Add(okBtn);

        var cancel = new Button
        {
            Content = "Cancel", FontSize = 12.5, Foreground = new SolidColorBrush(Sub),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        // A false DialogResult makes ShowDialog return false, and Ask then returns null.
        cancel.Click += (_, _) => { DialogResult = false; Close(); };
        root.Children.Add(cancel);

        var shell = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(22, 32, 46)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(57, 75, 107)),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(16),
            Child = root,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { Color = Colors.Black, BlurRadius = 26, ShadowDepth = 5, Opacity = 0.5 }
        };
        Content = shell;

        // Renders the initial list and button state before the window is shown; nothing else
        // triggers them until the first keystroke or click.
        Rebuild();
        UpdateConfirm();
        Loaded += (_, _) => _find.Focus();
        // Handled at window level in the preview phase, so Escape and Enter reach these handlers
        // even while the filter box has focus.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { DialogResult = false; Close(); }
            else if (e.Key == Key.Enter) Commit();
        };
    }

    /// <summary>Re-render the list — recent chains first unless the user is filtering.</summary>
    private void Rebuild()
    {
        _list.Children.Clear();
        // Builds the filter text from the trimmed box text, with null treated as empty.
        var q = (_find.Text ?? "").Trim();
        var filtering = q.Length > 0 && q != "🔍  Filter chains…";
        // Rows are taken in the caller's order and never sorted here.
        IEnumerable<Row> view = _rows;
        if (filtering)
            view = view.Where(r => r.Title.Contains(q, StringComparison.OrdinalIgnoreCase));

        // Without a filter, a header is emitted before the first recent row and before the first
        // non-recent row. The two groups only stay separate if the caller lists recent rows first;
        // if they are mixed, each header still appears only once.
        bool recentHeader = false, otherHeader = false;
        foreach (var row in view)
        {
            if (!filtering && row.Recent && !recentHeader)
            { _list.Children.Add(Header("RECENT")); recentHeader = true; }
            if (!filtering && !row.Recent && !otherHeader)
            { _list.Children.Add(Header("ALL CHAINS")); otherHeader = true; }
            _list.Children.Add(BuildRow(row));
        }
        // The message also appears when the dialog was given no chains at all, not only when a
        // filter matches nothing.
        if (_list.Children.Count == 0)
            _list.Children.Add(new TextBlock
            {
                Text = "No chains match.", Foreground = new SolidColorBrush(Sub),
                FontSize = 13, Margin = new Thickness(6, 10, 0, 0)
            });
    }

    private static TextBlock Header(string t) => new()
    {
        Text = t, FontSize = 10.5, FontWeight = FontWeights.Bold,
        Foreground = new SolidColorBrush(Sub), Margin = new Thickness(2, 12, 0, 5)
    };

    private Border BuildRow(Row row)
    {
        var check = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1.6),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        var tick = new TextBlock
        {
            Text = "✓", FontSize = 14, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        check.Child = tick;

        var name = new TextBlock
        {
            Text = row.Title, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Ink),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var count = new Border
        {
            CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 2, 8, 2),
            Background = new SolidColorBrush(Color.FromRgb(48, 64, 92)),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            Child = new TextBlock
            {
                Text = row.Count.ToString("N0"), FontSize = 11.5,
                FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Sub)
            }
        };

        // DockPanel docks children in the order added: the checkbox takes the left, the count the
        // right, and the name, added last, fills what remains. Reordering these adds changes the
        // layout.
        var line = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(check, System.Windows.Controls.Dock.Left);
        DockPanel.SetDock(count, System.Windows.Controls.Dock.Right);
        line.Children.Add(check);
        line.Children.Add(count);
        line.Children.Add(name);

        var rowBorder = new Border
        {
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 3, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = line
        };

        // Repaints this row from whether its id is in _sel. It captures the row's own border,
        // check and tick, and runs on creation, mouse leave and click.
        void Style()
        {
            var on = _sel.Contains(row.Id);
            rowBorder.Background = new SolidColorBrush(on
                ? Color.FromRgb(42, 59, 94) : RowBg);
            rowBorder.BorderThickness = new Thickness(on ? 1.4 : 0);
            rowBorder.BorderBrush = new SolidColorBrush(AcA);
            check.Background = on
                ? new LinearGradientBrush(AcA, AcB, 45)
                : Brushes.Transparent;
            check.BorderBrush = new SolidColorBrush(on ? AcA
                : Color.FromRgb(90, 107, 136));
            tick.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        // Hover tinting only applies to unticked rows, so a ticked row keeps its selected
        // background under the mouse.
        rowBorder.MouseEnter += (_, _) =>
        { if (!_sel.Contains(row.Id)) rowBorder.Background = new SolidColorBrush(RowHover); };
        // Leaving calls Style instead of restoring RowBg, so a row that was ticked while hovered
        // keeps its selected look.
        rowBorder.MouseLeave += (_, _) => Style();
        rowBorder.MouseLeftButtonUp += (_, _) =>
        {
            // HashSet.Add returns false when the id is already present, which turns this into a
            // toggle: first click adds, second click removes.
            if (!_sel.Add(row.Id)) _sel.Remove(row.Id);
            Style();
            // The button text and colour depend on the selection count, so they are refreshed on
            // every toggle.
            UpdateConfirm();
        };
        Style();
        return rowBorder;
    }

    private void UpdateConfirm()
    {
        var n = _sel.Count;
        // With nothing picked, the button is a flat dim fill at 75% opacity; any selection
        // switches it to the accent gradient.
        _confirm.Background = n == 0
            ? new SolidColorBrush(Color.FromRgb(42, 53, 72))
            : new LinearGradientBrush(AcA, AcB, 45);
        _confirmText.Foreground = new SolidColorBrush(n == 0 ? Sub : Colors.White);
        var action = _move ? "Move" : "Copy";
        // For example, n 0 in copy mode reads "Pick chains to copy into", n 1 reads "Copy into 1
        // chain", and n 3 in move mode reads "Move into 3 chains".
        _confirmText.Text = n == 0
            ? "Pick chains to " + action.ToLower() + " into"
            : $"{action} into {n} chain{(n == 1 ? "" : "s")}";
        _confirm.Opacity = n == 0 ? 0.75 : 1.0;
    }

    private void Commit()
    {
        // Blocks both the Enter key and the confirm button from closing with an empty result.
        if (_sel.Count == 0) return;
        // SelectedChainIds is assigned only here, so it stays empty after a cancel. Its order is
        // the set's enumeration order, which need not match click order.
        SelectedChainIds = _sel.ToList();
        DialogResult = true;
        Close();
    }

    /// <summary>Wrap a TextBox in a Grid that overlays a placeholder while empty.</summary>
    private static Grid WithPlaceholder(TextBox box, string placeholder)
    {
        var grid = new Grid();
        var ph = new TextBlock
        {
            Text = placeholder,
            Foreground = new SolidColorBrush(Color.FromRgb(110, 126, 146)),
            Margin = new Thickness(13, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            IsHitTestVisible = false,
            FontSize = 14
        };
        // The placeholder starts visible because a TextBlock defaults to Visible. It hides as soon
        // as the box holds any text, including whitespace, and returns only when the box is fully
        // empty.
        void Sync() => ph.Visibility = string.IsNullOrEmpty(box.Text)
            ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => Sync();
        // The box goes in before the placeholder so the placeholder draws on top. IsHitTestVisible
        // false lets clicks pass through it to the box.
        grid.Children.Add(box);
        grid.Children.Add(ph);
        return grid;
    }
}
