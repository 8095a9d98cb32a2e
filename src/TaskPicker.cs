/*
 * A borderless, topmost WPF popup that asks what to do with a chain and records one choice as a
 * (name, emoji, instruction) triple in Picked. There are three kinds of choice: built-in tiles,
 * gated by the constructor's content flags; tiles for the caller's own effects; and a free-text
 * request. Every choice goes through Pick, which stores the triple and then calls CloseOnce.
 * Escape or losing activation also closes the window through CloseOnce but leaves Picked null.
 * Tile records each title in _tileNames, and the own-effects loop checks that set, so the
 * built-ins must be added before that loop.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Recall;

/// <summary>Clean handoff popup: pick the job, the chain head does the work.</summary>
public sealed class TaskPicker : Window
{
    /// <summary>
    /// Set only by Pick, so it stays null when the window is closed by Escape or deactivation
    /// without a choice.
    /// </summary>
    public (string Name, string Emoji, string Instruction)? Picked { get; private set; }
    /// <summary>
    /// Guard for CloseOnce. Once set, any later close request from Escape, deactivation or a second
    /// pick does nothing.
    /// </summary>
    private bool _closing;
    private readonly TextBox _askBox = new();
    /// <summary>
    /// Every title passed to Tile, compared case-insensitively. The own-effects loop uses it to
    /// skip a name that is already showing as a tile.
    /// </summary>
    private readonly HashSet<string> _tileNames =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names whose tiles are hidden. A set supplied by the caller keeps its own comparer; the
    /// default set ignores case.
    /// </summary>
    private readonly ISet<string> _disabled;

    /// <summary>
    /// Sets the flag before calling Close, so a re-entrant request made while closing is also
    /// ignored.
    /// </summary>
    private void CloseOnce()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }

    /// <summary>
    /// Stores the choice before closing, so Picked is already set when the window finishes closing.
    /// </summary>
    private void Pick(string name, string emoji, string instruction)
    {
        Picked = (name, emoji, instruction);
        CloseOnce();
    }

    /// <summary>
    /// hasImagesOrPdfs adds the two receipt-oriented tiles, and hasText adds three more. Summarize
    /// and Extract a table always appear unless disabled.
    /// </summary>
    public TaskPicker(
        bool hasImagesOrPdfs,
        bool hasText,
        string chainTitle,
        IReadOnlyList<(string name, string instruction)>? myEffects = null,
        ISet<string>? disabled = null)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(0x16, 0x20, 0x2E));

        // With no set supplied, nothing is disabled.
        _disabled = disabled ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Tiles are 200 px wide plus a 12 px right margin. At 212 px each, three fit in 672 px
        // (636) and a fourth would need 848, so rows hold three tiles.
        var tiles = new WrapPanel { Orientation = Orientation.Horizontal,
                                     MaxWidth = 672, HorizontalAlignment = HorizontalAlignment.Center };
        if (hasImagesOrPdfs)
        {
            AddBuiltIn(tiles, "💰", "Financial summary", "totals + a clear spending report",
                Color.FromRgb(0x0E, 0x9F, 0x6E),
                "You are a careful bookkeeper. From the receipts, statements and notes below, produce a financial summary: an itemized table (date, vendor, item, amount) reconstructed from the text, category subtotals, and a grand total. Flag anything illegible or uncertain rather than guessing. End with 2-3 plain-language observations about the spending.");
            AddBuiltIn(tiles, "🧾", "Expense report", "a submit-ready expense write-up",
                Color.FromRgb(0x2E, 0x6B, 0x4F),
                "Turn the receipts and notes below into a formal expense report: purpose line, an itemized expense table with dates, vendors and amounts, category totals, and a grand total. Professional tone, ready to submit. Flag missing information clearly.");
        }
        AddBuiltIn(tiles, "📋", "Summarize", "the key points, short and clear",
            Color.FromRgb(0x22, 0x30, 0x4A),
            "Summarize the material below into the most important points a busy person must know. Short, clear, plain language. Lead with a one-sentence bottom line.");
        if (hasText)
        {
            AddBuiltIn(tiles, "✅", "Action items", "what needs doing, as a checklist",
                Color.FromRgb(0x7A, 0x4A, 0x12),
                "Extract every task, commitment, deadline and follow-up from the material below into a clean checklist. Group by who owns it when named. Include dates when mentioned. Nothing invented.");
            AddBuiltIn(tiles, "🧒", "Explain simply", "plain-language explanation anyone gets",
                Color.FromRgb(0x5B, 0x3F, 0xE0),
                "Explain the material below in simple, plain language anyone could follow, using one clear everyday analogy. Short paragraphs.");
            AddBuiltIn(tiles, "🔍", "Fact-check", "what holds up and what doesn't",
                Color.FromRgb(0x8E, 0x1F, 0x2C),
                "Fact-check the claims in the material below. Separate what is well-established from what is contested or wrong, and say why in one line each. Be direct.");
        }
        AddBuiltIn(tiles, "📊", "Extract a table", "structured data pulled from the mess",
            Color.FromRgb(0x1F, 0x5F, 0x73),
            "Extract the structured data hiding in the material below into one clean table (choose sensible columns). Output the table plus a one-line note on anything that didn't fit.");

        // Effects the user built under 🛠️ Skills — offered alongside the built-ins
        // so the picker shows what they have actually made, not just stock tiles.
        var own = new WrapPanel { Orientation = Orientation.Horizontal,
                                   MaxWidth = 672, HorizontalAlignment = HorizontalAlignment.Center };
        // A null list yields no own tiles, and the MY EFFECTS header then collapses because own
        // has no children.
        foreach (var e in myEffects ?? Array.Empty<(string, string)>())
        {
            // The instruction keeps its original, untrimmed text; only the displayed subtitle uses
            // the trimmed, shortened copy.
            string name = e.Item1, instr = e.Item2;
            // Entries with a blank name or blank instruction produce no tile.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(instr)) continue;
            // The trimmed name is checked against built-in titles, earlier own tiles and disabled
            // names. Own titles are stored after truncation, so two identical names longer than 26
            // characters are not recognised as duplicates.
            if (_tileNames.Contains(name.Trim()) || _disabled.Contains(name.Trim())) continue;
            // The tile's title is capped at 26 characters and its subtitle at 60. That title is
            // also the name Pick records.
            own.Children.Add(Tile("🛠️", Trunc(name.Trim(), 26), Trunc(instr.Trim(), 60),
                Color.FromRgb(0x57, 0x43, 0x0F), instr));
        }

        // "Whatever you want" — free prompt text line at the bottom
        _askBox.FontSize = 13.5;
        _askBox.Padding = new Thickness(10, 8, 10, 8);
        _askBox.Background = new SolidColorBrush(Color.FromRgb(0x22, 0x30, 0x4A));
        _askBox.Foreground = Brushes.White;
        _askBox.CaretBrush = Brushes.White;
        _askBox.BorderBrush = new SolidColorBrush(Color.FromRgb(0x3C, 0x4E, 0x70));
        _askBox.MinWidth = 480;
        // Enter submits the request the same way the Go button does.
        _askBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) AskGo(); };
        var askGo = new Button
        {
            Content = "Go",
            Padding = new Thickness(18, 8, 18, 8),
            Margin = new Thickness(8, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(0x2D, 0x6C, 0xDF)),
            Foreground = Brushes.White, BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand,
        };
        askGo.Click += (_, _) => AskGo();
        var askRow = new DockPanel { Margin = new Thickness(0, 16, 0, 0), MaxWidth = 672 };
        // The dock must be set on Go before the text box is added. The last child fills the
        // remaining width, so the box stretches and Go stays at the right.
        DockPanel.SetDock(askGo, Dock.Right);
        askRow.Children.Add(askGo);
        askRow.Children.Add(_askBox);

        var root = new Border
        {
            Padding = new Thickness(24, 20, 24, 20),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        // A 50-character chain title shows as its first 40 characters followed by
                        // an ellipsis.
                        Text = $"What should I do with \"{Trunc(chainTitle, 40)}\"?",
                        Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,0,0,4)
                    },
                    new TextBlock
                    {
                        Text = "The result lands in the chain as a new document.",
                        FontSize = 11.5,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x8B,0x97,0xA6)),
                        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,0,0,16)
                    },
                    tiles,
                    new TextBlock
                    {
                        Text = "MY EFFECTS  ·  from your 🛠️ Skills",
                        FontSize = 10, FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(0xC9, 0x8F, 0x3B)),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 14, 0, 10),
                        Visibility = own.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed
                    },
                    own,
                    new TextBlock
                    {
                        Text = "OR ASK FOR ANYTHING ELSE",
                        FontSize = 10, FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x69, 0x79)),
                        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0)
                    },
                    askRow,
                    new TextBlock
                    {
                        Text = "Esc to cancel",
                        FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(0x5C,0x69,0x79)),
                        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,14,0,0)
                    },
                },
            },
        };
        // The whole layout is assigned at once, and SizeToContent sizes the window around it.
        Content = root;
        // Defer the close off the Deactivated handler, and close exactly once even if
        // several events fire for the same dismissal.
        Deactivated += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            // The close is posted at Background priority instead of running inside the Deactivated
            // handler. If Interop.GetForeground returns null, Owner, when there is one, is
            // activated first so focus has somewhere to land.
            if (Interop.GetForeground() == null) Owner?.Activate();
            CloseOnce();
        }), DispatcherPriority.Background);
        // PreviewKeyDown sees Escape even while the text box has focus, and closing here leaves
        // Picked null.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) CloseOnce(); };
        // Focusing the text box on load lets the user start typing a request straight away.
        Loaded += (_, _) => _askBox.Focus();
    }

    /// <summary>
    /// The same seven emoji and title pairs that the constructor passes to AddBuiltIn, exposed
    /// publicly and in the same order.
    /// </summary>
    public static readonly (string emoji, string name)[] BuiltIns =
    {
        ("💰","Financial summary"), ("🧾","Expense report"), ("📋","Summarize"),
        ("✅","Action items"), ("🧒","Explain simply"), ("🔍","Fact-check"),
        ("📊","Extract a table"),
    };
    void AddBuiltIn(System.Windows.Controls.WrapPanel host, string emoji, string title,
        string sub, Color bg, string instruction)
    {
        // The check uses the exact title string, compared by the disabled set's comparer.
        if (_disabled.Contains(title)) return;
        host.Children.Add(Tile(emoji, title, sub, bg, instruction));
    }

    void AskGo()
    {
        // Surrounding whitespace is removed; a request that is empty after trimming keeps the
        // window open and puts focus back in the box.
        var txt = _askBox.Text.Trim();
        if (txt.Length == 0) { _askBox.Focus(); return; }
        // The trimmed request, cut to 42 characters, becomes the name. The full text plus a fixed
        // suffix becomes the instruction. For "List vendors", the instruction is "List vendors", a
        // blank line, then the suffix.
        Pick(Trunc(txt, 42), "✨", txt + "\n\nWork from the material below. Be concrete and complete.");
    }

    /// <summary>
    /// Strings no longer than n are returned as they are; otherwise the result has n characters
    /// plus "…". For example, Trunc("abcdef", 4) gives "abcd…".
    /// </summary>
    static string Trunc(string s, int n) => s.Length <= n ? s : s.Substring(0, n) + "…";

    Button Tile(string emoji, string title, string sub, Color bg, string instruction)
    {
        // Registering the title here means own effects added later, with the same name, are
        // filtered out.
        _tileNames.Add(title);
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = emoji, FontSize = 28, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock
        {
            Text = title, Foreground = Brushes.White, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = sub, Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xE8, 0xEE, 0xF6)), FontSize = 10.5,
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0)
        });
        // Each tile is a fixed 200 by 108 rounded card; text inside wraps rather than widening it.
        var btn = new Button
        {
            Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(0), Margin = new Thickness(0, 0, 12, 12),
            Content = new Border
            {
                Width = 200, Height = 108, CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 12, 12, 10),
                Background = new SolidColorBrush(bg), Child = panel
            }
        };
        // The click captures this tile's title, emoji and instruction, so each tile reports its
        // own values through Pick.
        btn.Click += (_, _) => Pick(title, emoji, instruction);
        return btn;
    }
}
