/*
 * Lets the user name a topic, asks the main window to build a dossier chain for it, and lists the
 * store's dossiers with how many suggestions each has waiting. Selecting a dossier records its
 * chain id and topic in two fields that the web, Drive and briefing actions read, and fills the
 * suggestion tray. Web and Drive searches run asynchronously and render rows whose add buttons
 * link a result into the chain that was selected when the search began. Tray buttons accept or
 * reject a suggestion, then rebuild both the tray and the dossier list so the pending counts stay
 * current.
 */
namespace Recall;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// The "note on a topic" window: name a subject once, and a chain collects blocks about it —
/// hand-picked additions plus suggestions to review.
/// </summary>
public partial class DossierWindow : Window
{
    /// <summary>
    /// _main carries out building, linking, briefing and scout picks, while _store supplies the
    /// dossier and suggestion lists and records plain accepts and rejects.
    /// </summary>
    private readonly MainWindow _main; private readonly Store _store;
    /// <summary>
    /// _selChain stays 0 until a dossier is selected, which is what the _selChain &lt;= 0 guards in
    /// the action handlers test for.
    /// </summary>
    private long _selChain; private string _selTopic = "";

    public DossierWindow(MainWindow main, Store store)
    {
        InitializeComponent();
        _main = main; _store = store;
        RefreshDossiers();
        TopicBox.Focus();
    }

    /// <summary>
    /// Enter in the topic box runs the same path as the build button.
    /// </summary>
    private void TopicBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) Build_Click(sender, e); }

    private void Build_Click(object sender, RoutedEventArgs e)
    {
        var topic = TopicBox.Text.Trim();
        // The check runs on the trimmed text, so " a " becomes "a" and is refused.
        if (topic.Length < 2) { StatusText.Text = "Give the topic a name first."; return; }
        StatusText.Text = "Assembling from your memory…";
        var (chainId, filed, suggested) = _main.BuildDossier(topic);
        // Plurals follow the counts, e.g. filed 1 gives "1 block" and filed 0 gives "0 blocks".
        StatusText.Text = $"✓ “{topic}”: filed {filed} block{(filed == 1 ? "" : "s")}, {suggested} suggestion{(suggested == 1 ? "" : "s")} to review. " +
                          "New captures that match will keep filing themselves in.";
        TopicBox.Text = "";
        // Passing the new chain id reselects it, which fires the selection handler and loads its
        // tray.
        RefreshDossiers(chainId);
    }

    private void RefreshDossiers(long? selectChainId = null)
    {
        DossierList.Items.Clear();
        // The fourth element of each dossier tuple is not used here.
        foreach (var (id, name, topic, _, pending) in _store.GetDossiers())
        {
            var item = new ListBoxItem
            {
                Content = pending > 0 ? $"🗂 {name}   —   {pending} to review" : $"🗂 {name}",
                Tag = (id, topic),
                Padding = new Thickness(8, 5, 8, 5),
            };
            DossierList.Items.Add(item);
            // Setting SelectedItem raises SelectionChanged, so a reselected dossier gets its tray
            // rebuilt.
            if (selectChainId == id) DossierList.SelectedItem = item;
        }
        // When dossiers exist the tray header is left as ShowTray set it.
        if (DossierList.Items.Count == 0)
            TrayHeader.Text = "SUGGESTIONS — build a dossier above to get started";
    }

    private void DossierList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the list leaves no selected item, so this returns and keeps the previous chain
        // and topic.
        if (DossierList.SelectedItem is not ListBoxItem { Tag: (long id, string topic) }) return;
        _selChain = id; _selTopic = topic;
        WebBtn.IsEnabled = BriefBtn.IsEnabled = true;
        DriveBtn.IsEnabled = true;
        WebHeader.Text = $"WEB — click “Search the web” to find links about “{topic}”";
        // Drops web or Drive results left over from the previously selected dossier.
        WebPanel.Children.Clear();
        ShowTray(id);
    }

    private async void Web_Click(object sender, RoutedEventArgs e)
    {
        if (_selChain <= 0) return;
        // Copied before the await so the rows and their add buttons stay bound to this chain even
        // if the selection changes during the search.
        long chainId = _selChain; string topic = _selTopic;
        WebBtn.IsEnabled = false;
        WebHeader.Text = $"WEB — searching for “{topic}”…";
        WebPanel.Children.Clear();

        var hits = await WebSearch.SearchAsync(topic, 6);
        // The selection handler has already re-enabled the button and cleared the panel, so
        // returning leaves the other dossier's view alone.
        if (_selChain != chainId) return;                      // They picked another dossier meanwhile.
        WebBtn.IsEnabled = true;
        WebHeader.Text = hits.Count == 0
            ? "WEB — nothing found (offline, or the sources didn't answer)"
            : $"WEB — {hits.Count} results. Add the ones worth keeping:";

        foreach (var hit in hits)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new TextBlock
            {
                Text = (hit.Source == "Wikipedia" ? "📖" : "🌐") + " " + hit.Title +
                       (hit.Snippet.Length > 0 ? "   —   " + hit.Snippet : ""),
                ToolTip = hit.Url, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Foreground = new SolidColorBrush(Color.FromRgb(0x2A, 0x33, 0x40)),
            };
            Grid.SetColumn(text, 0);
            var add = TrayButton("＋ Add link", "#2D6CDF", "#FFFFFF");
            // Each lambda captures its own hit and the captured chainId, and disabling the button
            // stops the same row from adding its link twice.
            add.Click += (_, _) => { _main.AddWebLink(chainId, hit.Title, hit.Url); add.IsEnabled = false; add.Content = "✓ Added"; };
            Grid.SetColumn(add, 1);
            row.Children.Add(text); row.Children.Add(add);
            WebPanel.Children.Add(row);
        }
    }

    private async void Drive_Click(object sender, RoutedEventArgs e)
    {
        if (_selChain <= 0) return;
        // Without a Drive connection nothing is searched and the panel only shows the instruction.
        if (!_main.Drive.Connected)
        {
            WebHeader.Text = "DRIVE — not connected. Open Help → “Connect Google Drive” → sign in first.";
            WebPanel.Children.Clear(); return;
        }
        long chainId = _selChain; string topic = _selTopic;
        DriveBtn.IsEnabled = false;
        WebHeader.Text = $"DRIVE — searching your Drive for “{topic}”…";
        WebPanel.Children.Clear();

        // Asks for up to 25 Drive files, against 6 for the web search.
        var hits = await _main.Drive.SearchAsync(topic, 25);
        if (_selChain != chainId) return;                      // They picked another dossier meanwhile.
        DriveBtn.IsEnabled = true;
        WebHeader.Text = hits.Count == 0
            ? "DRIVE — no matching files (or none you can see)"
            : $"DRIVE — {hits.Count} file(s). Add the ones worth keeping:";

        foreach (var hit in hits)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new TextBlock
            {
                Text = "🗂 " + hit.Name + (hit.Modified is { } m ? $"   —   {m:MMM d, yyyy}" : ""),
                ToolTip = hit.Url, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Foreground = new SolidColorBrush(Color.FromRgb(0x2A, 0x33, 0x40)),
            };
            Grid.SetColumn(text, 0);
            var add = TrayButton("＋ Add link", "#2D6CDF", "#FFFFFF");
            add.Click += (_, _) => { _main.AddDriveLink(chainId, hit.Name, hit.Url); add.IsEnabled = false; add.Content = "✓ Added"; };
            Grid.SetColumn(add, 1);
            row.Children.Add(text); row.Children.Add(add);
            WebPanel.Children.Add(row);
        }
    }

    private void Brief_Click(object sender, RoutedEventArgs e)
    {
        if (_selChain <= 0) return;
        // The briefing goes into whichever chain is currently selected.
        _main.CreateDossierBriefing(_selChain, _selTopic);
        StatusText.Text = $"📋 Briefing added to “{_selTopic}” — it's the newest block in the chain.";
    }

    /// <summary>
    /// Rebuilds one chain's tray from the store; each row has a description, an add button and an
    /// ignore button.
    /// </summary>
    private void ShowTray(long chainId)
    {
        TrayPanel.Children.Clear();
        var items = _store.GetDossierSuggestions(chainId);
        TrayHeader.Text = items.Count == 0
            ? "SUGGESTIONS — none waiting for this dossier"
            : $"SUGGESTIONS — {items.Count} waiting (add it, or ignore to never see it again)";

        foreach (var (block, strength) in items)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Scout suggestions go through _main for keep and reject and show the window title
            // instead of a match strength.
            bool scout = block.Proc == "scout";
            var desc = new TextBlock
            {
                Text = scout
                    ? $"{block.Title}   ·   {block.WindowTitle}"
                    : $"{block.Title}   ·   {block.AppName} · {block.CreatedLocal:MMM d}   ·   {strength:P0} match",
                FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = new SolidColorBrush(Color.FromRgb(0x2A, 0x33, 0x40)),
            };
            Grid.SetColumn(desc, 0);

            var add = TrayButton("✓ Add", "#2D6CDF", "#FFFFFF");
            add.Click += (_, _) =>
            {
                if (scout) _main.KeepScoutPick(chainId, block.Id);
                else _store.AcceptDossierSuggestion(chainId, block.Id);
                // Only accepting invalidates the dossier cache and touches the chain; ignoring
                // does neither.
                _main.InvalidateDossierCache();
                _main.TouchChain(chainId);
                // RefreshDossiers then reselects the chain, which fires the selection handler
                // again, so the tray is rebuilt a second time and any web or Drive results are
                // cleared.
                ShowTray(chainId);
                RefreshDossiers(chainId);
            };
            Grid.SetColumn(add, 1);

            var ignore = TrayButton(scout ? "Not this" : "Ignore", "#EDF1F6", "#3A4453");
            ignore.Click += (_, _) =>
            {
                if (scout) _main.RejectScoutPick(chainId, block.Id);
                else _store.RejectDossierSuggestion(chainId, block.Id);
                ShowTray(chainId);
                RefreshDossiers(chainId);
            };
            Grid.SetColumn(ignore, 2);

            row.Children.Add(desc); row.Children.Add(add); row.Children.Add(ignore);
            TrayPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// Colours arrive as hex strings such as "#2D6CDF" and are parsed into brushes by
    /// BrushConverter.
    /// </summary>
    private static Button TrayButton(string text, string bg, string fg) => new()
    {
        Content = text, FontSize = 11.5, Padding = new Thickness(10, 3, 10, 3),
        Margin = new Thickness(6, 0, 0, 0), Cursor = Cursors.Hand, BorderThickness = new Thickness(0),
        Background = (Brush)new BrushConverter().ConvertFromString(bg)!, Foreground = (Brush)new BrushConverter().ConvertFromString(fg)!,
    };

    /// <summary>
    /// Closing only this window; the dossiers themselves are already saved through the store and
    /// main window.
    /// </summary>
    private void Done_Click(object sender, RoutedEventArgs e) => Close();
}
