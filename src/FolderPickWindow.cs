/*
 * Presents a lazily loaded folder tree in which each checkbox edits two in-memory lists of
 * normalized path rules, includes and excludes, and the row's state is always repainted from those
 * lists rather than kept from the click. DirIn settles a folder by its longest matching rule, and
 * MixedBelow flags a deeper rule of the opposite sense so the box shows as partly checked. In
 * index mode the rules come from IndexRules, and Apply saves them, deletes stored rows under each
 * exclude and rescans. In film mode the tree shows only the given roots and the internal Film
 * members expose the tree, rows, toggle and button to outside code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Recall;

/// <summary>
/// "What should we find?" — one folder tree doing include/exclude. Starts from the scan roots when
/// no rules exist yet, then the user checks a folder to bring it in or opens it and unchecks pieces
/// to carve out exceptions. A grey box means "partly inside". Nothing touches the index until APPLY,
/// which saves the rules, purges the excluded subtrees, and rescans.
/// </summary>
public sealed class FolderPickWindow : Window
{
    readonly Store _store;
    /// <summary>
    /// Both lists hold paths passed through IndexRules.Norm, so prefix tests against Norm'd folders
    /// compare like with like.
    /// </summary>
    readonly List<string> _inc, _exc; // normalized
    readonly TreeView _tree = new();
    readonly CheckBox _showSys = new();
    readonly TextBlock _summary = new();
    public bool Applied { get; private set; }
    static readonly System.Windows.Media.Brush Ink = Ui.Brush("#2C2C2A"), Ink2 = Ui.Brush("#6B6B66"), Line = Ui.Brush("#DAD8CE");
    /// <summary>
    /// Also selects the behaviour of RebuildTree (given roots instead of drives) and of the APPLY
    /// button (no Apply call).
    /// </summary>
    readonly (string dir, string label)[] _filmRoots; // film mode roots; null = index mode

    internal FolderPickWindow(Store store, (string dir, string label)[] filmRoots) : this(store, filmRoots, true) { }

    public FolderPickWindow(Store store) : this(store, null, false) { }

    FolderPickWindow(Store store, (string dir, string label)[] filmRoots, bool film)
    {
        _store = store;
        _filmRoots = filmRoots;
        // Film mode starts with no rules and never reads or seeds stored rules.
        if (film) { _inc = new(); _exc = new(); }
        else
        {
            // Load must run first so Includes and Excludes reflect the store before they are
            // copied.
            IndexRules.Load(store);
            _inc = IndexRules.Includes.ToList();
            _exc = IndexRules.Excludes.ToList();
        }
        // With no saved rules at all, the scan roots are pre-checked so the tree opens matching
        // what is already indexed.
        if (!film && _inc.Count == 0 && _exc.Count == 0)
            _inc.AddRange(ScanIndex.Roots().Select(r => IndexRules.Norm(r.Dir)));

        Title = "ZalveMex — Manage indexed folders";
        Width = 640;
        Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };

        var root = new DockPanel { Margin = new Thickness(24, 18, 24, 18) };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(head, Dock.Top);
        var x = new TextBlock { Text = "✕", FontSize = 15, Foreground = Ink2, Cursor = System.Windows.Input.Cursors.Hand,
                                Padding = new Thickness(8, 2, 0, 8) };
        x.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close(); };
        DockPanel.SetDock(x, Dock.Right);
        head.Children.Add(x);
        var headTxt = new StackPanel();
        headTxt.Children.Add(new TextBlock { Text = "🗂  What should ZalveMex index?", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Ink });
        headTxt.Children.Add(new TextBlock { Text = "Check a folder and everything inside is searchable. Open it to carve out exceptions — a dash means \"partly\". Nothing changes until you APPLY.",
                                             FontSize = 12, Foreground = Ink2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
        head.Children.Add(headTxt);
        root.Children.Add(head);

        var foot = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(foot, Dock.Bottom);
        _showSys.Content = new TextBlock { Text = "show system folders", FontSize = 11.5, Foreground = Ink2 };
        _showSys.VerticalAlignment = VerticalAlignment.Center;
        _showSys.Cursor = System.Windows.Input.Cursors.Hand;
        _showSys.Checked += (_, _) => RebuildTree();
        _showSys.Unchecked += (_, _) => RebuildTree();
        foot.Children.Add(_showSys);
        var apply = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(22, 8, 22, 8),
            Background = Ui.Brush("#2D6CDF"), Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right, Child = new TextBlock
            { Text = "✔ APPLY & RESCAN", FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White }
        };
        apply.MouseEnter += (_, _) => apply.Background = Ui.Brush("#1F5AC4");
        apply.MouseLeave += (_, _) => apply.Background = Ui.Brush("#2D6CDF");
        apply.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (_filmRoots == null) Apply(); }; // film mode has no foot Apply
        FilmApply = apply;
        DockPanel.SetDock(apply, Dock.Right);
        foot.Children.Add(apply);
        _summary.FontSize = 11.5;
        _summary.Foreground = Ink2;
        _summary.VerticalAlignment = VerticalAlignment.Center;
        _summary.Margin = new Thickness(14, 0, 10, 0);
        _summary.TextTrimming = TextTrimming.CharacterEllipsis;
        foot.Children.Add(_summary);
        root.Children.Add(foot);

        _tree.BorderThickness = new Thickness(1);
        _tree.BorderBrush = Line;
        _tree.Background = Ui.Brush("#FBFAF6");
        _tree.Padding = new Thickness(6);
        ScrollViewer.SetHorizontalScrollBarVisibility(_tree, ScrollBarVisibility.Auto);
        root.Children.Add(_tree);

        var card = new Border { Background = System.Windows.Media.Brushes.White, CornerRadius = new CornerRadius(16),
                                BorderBrush = Line, BorderThickness = new Thickness(1.5), Child = root };
        card.Effect = new System.Windows.Media.Effects.DropShadowEffect
        { Color = System.Windows.Media.Colors.Black, BlurRadius = 22, ShadowDepth = 3, Opacity = 0.35 };
        Content = card;
        RebuildTree();
    }

    // mode per directory: longest matching rule wins (Everything semantics). True = full include.
    bool DirIn(string dir)
    {
        // Example: includes "C:\data" and excludes "C:\data\tmp"; for "C:\data\tmp\old" both
        // match, the exclude is longer, so the result is false. When an include and an exclude
        // have equal length, the include wins because only a strictly longer rule replaces the
        // best one. No match at all means outside.
        string d = IndexRules.Norm(dir);
        string best = null; bool bestIn = false;
        foreach (var i in _inc)
            if (d.StartsWith(i, StringComparison.Ordinal) && (best == null || i.Length > best.Length)) { best = i; bestIn = true; }
        foreach (var x in _exc)
            if (d.StartsWith(x, StringComparison.Ordinal) && (best == null || x.Length > best.Length)) { best = x; bestIn = false; }
        return best != null && bestIn;
    }
    // partially inside = a longer rule of the opposite sense lives below this folder
    bool MixedBelow(string dir)
    {
        string d = IndexRules.Norm(dir);
        // For a folder that is inside, only a deeper exclude makes it partial; for one outside,
        // only a deeper include does.
        if (DirIn(dir)) return _exc.Any(x => x.Length > d.Length && x.StartsWith(d, StringComparison.Ordinal));
        return _inc.Any(i => i.Length > d.Length && i.StartsWith(d, StringComparison.Ordinal));
    }

    void Toggle(string dir)
    {
        string d = IndexRules.Norm(dir);
        // This is the state before the click; the new state is its opposite.
        bool want = DirIn(dir);
        // Every rule at or below the folder is dropped, so the click resets the whole subtree to
        // one uniform state.
        _inc.RemoveAll(i => i.StartsWith(d, StringComparison.Ordinal));
        _exc.RemoveAll(x => x.StartsWith(d, StringComparison.Ordinal));
        // Example: includes "C:\" and the user unchecks "C:\tmp"; after the purge "C:\tmp" is
        // still inside through "C:\", so an exclude is added. Had "C:\tmp" been its own include,
        // the purge alone turns it off.
        if (want) { if (DirIn(dir)) _exc.Add(d); }   // still implied by a parent → explicit exception
        else _inc.Add(d);
        // Only rows already created are repainted; rows loaded later get painted when their parent
        // expands.
        RefreshVisible(_tree.Items);
        UpdateSummary();
    }

    internal Border FilmApply { get; private set; }
    internal TreeView FilmTree => _tree;
    internal void FilmToggle(string dir) => Toggle(dir);
    // walk the live tree by Tag (expanded branches only) to reach the row for a folder
    internal TreeViewItem FilmItem(string dir) => FindItem(_tree.Items, IndexRules.Norm(dir));
    /// <summary>
    /// Collapsed branches are not searched, so a folder under a collapsed or never-expanded node
    /// returns null.
    /// </summary>
    static TreeViewItem FindItem(ItemCollection items, string norm)
    {
        foreach (var o in items)
        {
            if (o is not TreeViewItem item) continue;
            if (item.Tag is string t && IndexRules.Norm(t) == norm) return item;
            if (item.IsExpanded && FindItem(item.Items, norm) is { } hit) return hit;
        }
        return null;
    }

    void RebuildTree()
    {
        // Clearing drops every node, so all expansion is lost and children reload on the next
        // expand.
        _tree.Items.Clear();
        if (_filmRoots != null)
        {
            foreach (var (dir, label) in _filmRoots)
                _tree.Items.Add(MakeNode(dir, label));
            UpdateSummary();
            return;
        }
        // Only ready fixed and removable drives are listed; network and optical drives are left
        // out.
        foreach (var drive in DriveInfo.GetDrives().Where(x => x.IsReady && (x.DriveType == DriveType.Fixed || x.DriveType == DriveType.Removable)))
        {
            string label = "";
            // A failure reading the label leaves it empty and the drive is still shown.
            try { label = drive.VolumeLabel; } catch { }
            _tree.Items.Add(MakeNode(drive.RootDirectory.FullName,
                "💽 " + drive.Name.TrimEnd('\\') + "  " + (string.IsNullOrWhiteSpace(label) ? "" : "· " + label)));
        }
        UpdateSummary();
    }

    TreeViewItem MakeNode(string path, string title = null)
    {
        var check = new CheckBox { IsThreeState = false, VerticalAlignment = VerticalAlignment.Center,
                                   Margin = new Thickness(0, 0, 6, 0), Cursor = System.Windows.Input.Cursors.Hand, Tag = path };
        // WPF flips the box itself on click, but Toggle repaints it from the rules, so the shown
        // state always comes from DirIn and MixedBelow.
        check.Click += (_, e) => { Toggle(path); e.Handled = true; };
        var txt = new TextBlock { Text = title ?? "📁 " + Path.GetFileName(path.TrimEnd('\\')),
                                  FontSize = 12.5, Foreground = Ink, VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(check);
        row.Children.Add(txt);
        var item = new TreeViewItem { Header = row, Tag = path };
        // A system row is still added and can be expanded, only its checkbox is disabled.
        if (IndexRules.IsSystem(path))
        {
            check.IsEnabled = false; // never indexed — not offered as a rule either
            txt.Foreground = Ui.Brush("#B8B6AC");
            txt.Text += "   (system — never indexed)";
        }
        // The single non-item child makes the expander arrow appear before any directory is read.
        item.Items.Add("…"); // lazy placeholder — children load on first expand
        item.Expanded += (_, e) =>
        {
            // Expanded bubbles up from child items, so events from descendants are ignored; the
            // count and type check makes the load run only while the placeholder is still there.
            if (e.OriginalSource != item || item.Items.Count != 1 || item.Items[0] is TreeViewItem) return;
            item.Items.Clear();
            try
            {
                // Hidden folders are skipped and the rest sorted by name ignoring case; system
                // folders appear only while the show-system box is checked.
                foreach (var d in new DirectoryInfo(path).GetDirectories().Where(x => !x.Attributes.HasFlag(FileAttributes.Hidden))
                              .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    if (IndexRules.IsSystem(d.FullName) && _showSys.IsChecked != true) continue;
                    item.Items.Add(MakeNode(d.FullName));
                }
            }
            catch { }
            if (item.Items.Count == 0)
                item.Items.Add(new TreeViewItem { Header = new TextBlock { Text = "(no subfolders)", FontSize = 11, Foreground = Ink2 }, Focusable = false });
            RefreshVisible(item.Items);
        };
        PaintNode(item);
        return item;
    }

    void PaintNode(TreeViewItem item)
    {
        // Placeholder and "(no subfolders)" rows carry no string Tag and are left alone.
        if (item.Tag is not string path) return;
        if (item.Header is not StackPanel row || row.Children[0] is not CheckBox check || !check.IsEnabled) return; // system row: always off
        bool inc = DirIn(path);
        // A null IsChecked draws the indeterminate box; IsThreeState being false only stops a
        // click from cycling to it.
        check.IsChecked = MixedBelow(path) ? null : (bool?)inc; // grey box = partly inside
        if (check.IsChecked == null && !inc) check.IsChecked = null;
    }

    void RefreshVisible(ItemCollection items)
    {
        foreach (var o in items)
        {
            if (o is not TreeViewItem item) continue;
            PaintNode(item);
            if (item.IsExpanded) RefreshVisible(item.Items);
        }
    }

    void UpdateSummary() =>
        _summary.Text = $"{_inc.Count} included · {_exc.Count} carved out";

    async void Apply()
    {
        // Set before any work so the caller sees the rules as applied even if purging fails.
        Applied = true;
        IndexRules.Save(_store, _inc, _exc);
        int removed = 0;
        foreach (var x in _exc)
        {
            // A failed purge for one exclude is logged and the rest still run; removed counts only
            // the rows reported as deleted.
            try { removed += _store.ScanDeleteUnder(x); }
            catch (Exception e) { Log.Write("index rules purge: " + e.Message); }
        }
        Log.Write($"[index rules] applied — {_inc.Count} include(s), {_exc.Count} exclude(s), {removed:N0} index row(s) removed");
        // The window closes before the rescan, which then continues without it.
        Close();
        // Scan roots plus the extra entry points derived from them, with duplicates removed, so
        // included folders outside the roots are reached too.
        var roots = ScanIndex.Roots().Select(r => r.Dir)
            .Concat(IndexRules.ExtraEntryPoints(ScanIndex.Roots().Select(r => r.Dir))).Distinct().ToList();
        int freshCount = 0;
        await ScanIndex.WithReaderVisible(async () => { (_, freshCount) = await ScanIndex.EnumerateAsync(roots); });
        // The background pass starts only when an embedding instance already exists.
        if (EmbeddingHolder.Instance != null)
            ScanIndex.StartBackground(_store, EmbeddingHolder.Instance);
        Log.Write($"[index rules] rescan done — {freshCount:N0} new/changed file(s) in, {removed:N0} rows out");
    }
}
