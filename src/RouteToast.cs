/*
 * Builds a borderless, topmost WPF card that asks where a new capture should go: a suggested
 * chain, listed alternates, a search over every chain, or a newly named chain. Each routing choice
 * calls the sendTo callback with the chain id, its title and a make-default flag, then closes
 * through CloseNow. An 18-second timer closes the card on its own unless hovering, typing,
 * searching or tapping keyword chips pauses it. When a stamping callback is supplied, chosen
 * keyword chips and free-typed words are collected and stamped once as the card closes. CloseNow
 * is the only close path in this class that stamps keywords, and it ignores repeat calls.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Recall;

// The "which chain should this capture go to?" announce card.
public sealed class RouteToast : Window
{
    /// <summary>
    /// Auto-close countdown. Each Tick goes through CloseNow, so an expired card routes nothing,
    /// just like Esc, but it still stamps any picked keywords.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _life = new() { Interval = TimeSpan.FromSeconds(18) };
    /// <summary>
    /// Routing callback taking (chain id, title, make-default). Only the search-result rows pass
    /// true.
    /// </summary>
    readonly Action<long, string, bool> _sendTo;
    /// <summary>
    /// The full chain list that FillResults searches; the suggested and alternate chains are shown
    /// separately.
    /// </summary>
    readonly IReadOnlyList<(long Id, string Title)> _all;
    /// <summary>
    /// Search result rows. FillResults clears and rebuilds this panel on every change to the search
    /// text.
    /// </summary>
    readonly StackPanel _results = new();
    readonly System.Windows.Controls.TextBox _find = new();
    /// <summary>
    /// The set ignores case, so chips reading "Tax" and "tax" would share one picked state.
    /// </summary>
    readonly HashSet<string> _picked = new(StringComparer.OrdinalIgnoreCase); // TAG IT — kept when the card closes
    /// <summary>
    /// Stays null when no tagging section is built, and CloseNow then skips stamping entirely.
    /// </summary>
    Action<string>? _stampKeywords;
    /// <summary>
    /// Created lazily on the first tap of the "your own" pill and null until then; the Enter
    /// handler and CloseNow both allow for null.
    /// </summary>
    System.Windows.Controls.TextBox? _kwBox;
    /// <summary>
    /// _stamped keeps the keyword callback to at most one call; _closed makes CloseNow idempotent,
    /// because the timer, the buttons and the keys can each call it.
    /// </summary>
    bool _stamped, _closed;

    // Theme-aware brushes: resources re-resolve per access -> live theme switch.
    static Brush Tok(string key) => (Brush)Application.Current.FindResource(key);

    // 3D BUTTON RECIPE: every gradient, border, padding and shadow in "Btn3D" / "T3D" below is part of it.
    internal static Brush B(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    /// <summary>
    /// An angle of 90 makes the gradient run vertically, so the first color is the top edge and the
    /// second is the bottom.
    /// </summary>
    internal static Brush V(string top, string bottom) =>
        new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top), (Color)ColorConverter.ConvertFromString(bottom), 90);

    /// <summary>Gradient + depth template — raised 4px, 1px highlight inset; :hover gets a front glow.</summary>
    internal static ControlTemplate T3D(Brush face, Brush under)
    {
        // The template stacks two rounded borders in one Grid cell: "under" is pushed down by a
        // 4px top margin and "face" is lifted by a 4px bottom margin, so the bottom 4px of "under"
        // shows as a ledge beneath the face.
        var tpl = new ControlTemplate(typeof(System.Windows.Controls.Button));
        var root = new FrameworkElementFactory(typeof(Grid));
        var under_ = new FrameworkElementFactory(typeof(Border), "under");
        under_.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
        under_.SetValue(Border.BackgroundProperty, under);
        under_.SetValue(MarginProperty, new Thickness(0, 4, 0, 0));
        // The element names "under" and "face" are what the trigger setters below target, so
        // renaming one here requires renaming it there.
        var face_ = new FrameworkElementFactory(typeof(Border), "face");
        face_.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
        face_.SetValue(Border.BackgroundProperty, face);
        face_.SetValue(MarginProperty, new Thickness(0, 0, 0, 4));
        // A semi-transparent white edge on the top and sides only (bottom thickness 0) gives the
        // face its highlight rim.
        face_.SetValue(Border.BorderBrushProperty, B("#3DFFFFFF"));
        face_.SetValue(Border.BorderThicknessProperty, new Thickness(1, 1.3, 1, 0));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        // Binding the presenter's margin to the button's Padding is what lets Btn3D's pad argument
        // set the inner spacing, since nothing else in this template uses Padding.
        cp.SetValue(MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        // Bound so that Btn3D's stretch argument decides whether the content is centered or fills
        // the face.
        cp.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        face_.AppendChild(cp);
        root.AppendChild(under_);
        root.AppendChild(face_);
        tpl.VisualTree = root;
        // The glow is applied only to "face", so the ledge underneath gets no halo.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.EffectProperty,
            new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.White, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.2 }, "face"));
        var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        // Example: the face margin goes from (0,0,0,4) to (0,3,0,1), so it drops 3px and only 1px
        // of the ledge stays visible.
        pressed.Setters.Add(new Setter(MarginProperty, new Thickness(0, 3, 0, 1), "face")); // pressed: nearly flat
        tpl.Triggers.Add(hover);
        tpl.Triggers.Add(pressed);
        return tpl;
    }

    /// <summary>A button with the full 3D recipe already applied.</summary>
    internal static System.Windows.Controls.Button Btn3D(Brush face, Brush under, object content, Thickness pad,
        HorizontalAlignment stretch = HorizontalAlignment.Center) => new()
    {
        Template = T3D(face, under),
        Content = content,
        Padding = pad,
        Cursor = System.Windows.Input.Cursors.Hand,
        Focusable = false,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = stretch
    };

    /// <summary>
    /// Builds the whole card up front; the callbacks are only invoked later from click, key and
    /// timer handlers. The card is centered over spot unless centerOnScreenPx is given. The
    /// clear-default, keyword and cancel sections appear only when currentDefault, stampKeywords
    /// and onCancel are non-null.
    /// </summary>
    public RouteToast(Rect spot, long suggestedId, string suggestedTitle, string currentTitle,
        IReadOnlyList<(long Id, string Title)> alternates, IReadOnlyList<(long Id, string Title)> allChains,
        string? currentDefault, Action<long, string, bool> sendTo, Action clearDefault,
        Func<string, long> createChain, System.Drawing.Rectangle? centerOnScreenPx = null, Action? onCancel = null,
        IReadOnlyList<string>? keywordChips = null, Action<string>? stampKeywords = null)
    {
        _sendTo = sendTo;
        _all = allChains;
        _stampKeywords = stampKeywords;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF allows transparency only together with WindowStyle.None. The transparent background
        // lets the rounded corners and the drop shadow of the outer border show.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("Sans");
        WindowStartupLocation = WindowStartupLocation.Manual;
        SizeToContent = SizeToContent.WidthAndHeight; // height hugs the content — no empty dead space
        // Capping the height at the work area minus 40 makes the ScrollViewer around the content
        // scroll instead of letting the card run off screen.
        MaxHeight = SystemParameters.WorkArea.Height - 40;
        // Positioning waits for Loaded because ActualWidth and ActualHeight are only valid after
        // layout.
        Loaded += (_, _) =>
        {
            if (centerOnScreenPx is { } scr)
            {
                // Center on the given screen now, and once more after the pending layout pass.
                var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // Reads the window's current pixel rectangle and centers it inside scr. Example:
                // scr.Left 1920, scr.Width 1920 and a window 500 wide give x = 1920 + 710 = 2630.
                void nudge()
                {
                    var ww = Interop.GetWindowRectPx(h);
                    Interop.MoveWindowPx(h, scr.Left + (scr.Width - ww.Width) / 2,
                        scr.Top + (scr.Height - ww.Height) / 2);
                }
                nudge();
                // The queued second call re-centers after the pending layout pass, in case the
                // window's size changes between the two calls.
                Dispatcher.BeginInvoke((Action)nudge, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                var wa = SystemParameters.WorkArea;
                // Centers over spot, then clamps to 8px inside the work area. Example: a work area
                // 0–1920, a card 400 wide and a spot at Left 1800 with Width 100 give a raw 1650,
                // clamped to 1512. Math.Max keeps the upper bound at or above the lower one when
                // the card is wider than the area, because Math.Clamp throws if min exceeds max.
                Left = Math.Clamp(spot.Left + (spot.Width - ActualWidth) / 2, wa.Left + 8, Math.Max(wa.Left + 8, wa.Right - ActualWidth - 8));
                Top = Math.Clamp(spot.Top + (spot.Height - ActualHeight) / 2, wa.Top + 8, Math.Max(wa.Top + 8, wa.Bottom - ActualHeight - 8));
            }
        };

        // The column holds the card between 380 and 520 units wide; SizeToContent then sizes the
        // window around it.
        var col = new StackPanel { Margin = new Thickness(26, 22, 26, 18), MaxWidth = 520, MinWidth = 380, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };

        col.Children.Add(new TextBlock { Text = "Which Chain should this be added to?", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        // the signature gradient accent under the title — blue to orange
        col.Children.Add(new Border { Width = 150, Height = 3.5, CornerRadius = new CornerRadius(2),
            Background = new LinearGradientBrush(Color.FromRgb(45, 108, 223), Color.FromRgb(225, 102, 43), 0),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16) });

        // Suggested button — the ONLY one dressed up: violet -> blue gradient fill, 3D depth
        var suggest = Btn3D(V("#7C3AED", "#2A6BE0"), B("#251B54"),
            new TextBlock { Text = $"⛓  {suggestedTitle}", FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center },
            new Thickness(18, 12, 18, 13));
        suggest.ToolTip = $"Send this capture to \"{suggestedTitle}\"";
        // The suggested chain is sent without changing the default.
        suggest.Click += (_, _) => { _sendTo(suggestedId, suggestedTitle, false); CloseNow(); };
        col.Children.Add(suggest);

        // Shown only when a default exists. The link clears it and closes without routing the
        // capture anywhere.
        if (currentDefault != null)
        {
            var clear = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = B("#8A93A3") };
            clear.Inlines.Add(new Run("⭐ your default  ·  "));
            var link = new Hyperlink(new Run("clear it")) { Foreground = B("#5A9BE8"), TextDecorations = null };
            link.Click += (_, _) => { clearDefault(); CloseNow(); };
            clear.Inlines.Add(link);
            col.Children.Add(clear);
        }

        foreach (var alt in alternates)
        {
            // The deconstructed locals are new on each iteration, so each Click handler sends its
            // own chain.
            var (aid, atitle) = alt;
            var row = new DockPanel { LastChildFill = true };
            row.Children.Add(new TextBlock { Text = "➜", FontSize = 18, FontWeight = FontWeights.ExtraBold, Foreground = B("#FFD9A8"),
                Margin = new Thickness(2, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = atitle, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            var rb = Btn3D(V("#46587A", "#36435C"), B("#232E40"), row,
                new Thickness(14, 9, 14, 10), HorizontalAlignment.Stretch);
            rb.Margin = new Thickness(0, 10, 0, 0);
            rb.ToolTip = $"Send this capture to \"{atitle}\"";
            rb.Click += (_, _) => { _sendTo(aid, atitle, false); CloseNow(); };
            col.Children.Add(rb);
        }

        // The tagging section exists only when there is a callback to receive the stamped
        // keywords.
        if (stampKeywords is not null)
        {
            col.Children.Add(new TextBlock { Text = "🏷 TAG IT — tap what fits, so search finds it your way:", FontSize = 11.5, FontWeight = FontWeights.Bold,
                Foreground = B("#B9C4D4"), Margin = new Thickness(0, 18, 0, 6) });
            var wrap = new WrapPanel();
            // At most four chips are shown; with null chips, only the "your own" pill appears.
            foreach (var w in (keywordChips ?? Array.Empty<string>()).Take(4))
            {
                var word = w;
                var style = new TextBlock { Text = word, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = B("#CFE0F2") };
                var chip = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(11, 4, 11, 5),
                    Margin = new Thickness(0, 0, 7, 7), Cursor = System.Windows.Input.Cursors.Hand,
                    Background = B("#22304A"), BorderBrush = B("#31435F"), BorderThickness = new Thickness(1.2), Child = style,
                    ToolTip = $"Tap to teach — searching \"{word}\" will find this capture" };
                // Marking the event handled stops it from bubbling further. Each tap toggles:
                // Remove returns true for a picked word and restores the idle colors, otherwise
                // the word is added and the chip turns orange.
                chip.MouseLeftButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    _life.Stop(); // tapping keywords is an act — don't let the countdown close the card
                    if (_picked.Remove(word))
                    {
                        chip.Background = B("#22304A"); chip.BorderBrush = B("#31435F"); style.Foreground = B("#CFE0F2");
                    }
                    else
                    {
                        _picked.Add(word);
                        chip.Background = B("#7A4A16"); chip.BorderBrush = B("#FFB347"); style.Foreground = Brushes.White;
                    }
                };
                wrap.Children.Add(chip);
            }
            // "type your own" — opens a box in place (same keep-open save-on-close as the chip row)
            var pen = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(11, 4, 11, 5),
                Margin = new Thickness(0, 0, 7, 7), Cursor = System.Windows.Input.Cursors.Hand,
                Background = Brushes.Transparent, BorderBrush = B("#31435F"), BorderThickness = new Thickness(1.2),
                Child = new TextBlock { Text = "✎ your own…", FontSize = 12.5, Foreground = B("#8A93A3") },
                ToolTip = "Type your own keywords for this capture" };
            pen.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                _life.Stop();
                // Later taps only refocus the existing box; one box is ever created.
                if (_kwBox is not null) { _kwBox.Focus(); return; }
                _kwBox = new System.Windows.Controls.TextBox { FontSize = 12.5, Padding = new Thickness(9, 3, 9, 4), MinWidth = 150,
                    Background = B("#0F1622"), Foreground = B("#E8ECF2"), CaretBrush = B("#FFB347"),
                    BorderBrush = B("#7A4A16"), BorderThickness = new Thickness(1.3), Margin = new Thickness(0, 0, 7, 7),
                    ToolTip = "Space-separated keywords — kept when the card closes" };
                // The pill is swapped for the box, which lands at the end of the wrap panel, after
                // the chips.
                wrap.Children.Remove(pen);
                wrap.Children.Add(_kwBox);
                _kwBox.Focus();
            };
            wrap.Children.Add(pen);
            col.Children.Add(wrap);
        }

        col.Children.Add(new TextBlock { Text = "Or would you like to find another chain to send to?", FontSize = 13.5, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 22, 0, 6), Foreground = B("#B9C4D4"), HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });

        _find.FontSize = 15; _find.Padding = new Thickness(11, 8, 11, 8); _find.Background = B("#0F1622");
        _find.Foreground = B("#E8ECF2"); _find.CaretBrush = B("#5A9BE8"); _find.BorderBrush = B("#31435F"); _find.BorderThickness = new Thickness(1.5);
        _find.ToolTip = "Type to find a chain — picking it sends the capture there AND makes it your default";
        // Every edit rebuilds the result rows.
        _find.TextChanged += (_, _) => FillResults();
        col.Children.Add(LabeledRow("SEARCH:", B("#5A9BE8"), _find));
        col.Children.Add(new TextBlock { Text = "picking here also sets your default going forward", FontSize = 11, Foreground = B("#8A93A3"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
        // Result rows appear here, between the search hint and the create row.
        col.Children.Add(_results);

        // Create-new row
        var create = new System.Windows.Controls.TextBox();
        create.FontSize = 15; create.Padding = new Thickness(11, 8, 11, 8); create.Background = B("#0F1622");
        create.Foreground = B("#E8ECF2"); create.CaretBrush = B("#37D9A2"); create.BorderBrush = B("#31435F"); create.BorderThickness = new Thickness(1.5);
        create.ToolTip = "Name a new chain — Enter creates it and sends the capture there";
        create.KeyDown += (_, e) =>
        {
            // Other keys and blank or whitespace-only names do nothing, so the box keeps its text.
            if (e.Key != Key.Enter) return;
            var name = create.Text.Trim();
            if (name.Length == 0) return;
            e.Handled = true;
            // createChain must return the new chain's id, which is routed at once with
            // make-default false.
            var newId = createChain(name);
            _sendTo(newId, name, false); // brand-new chain starts clean (no injected default)
            CloseNow();
        };
        // Focus stops the countdown, and nothing here restarts it except the window's MouseLeave.
        create.GotKeyboardFocus += (_, e) => _life.Stop(); // typing a name -> no countdown surprise
        var createRow = LabeledRow("CREATE NEW CHAIN:", B("#37D9A2"), create);
        createRow.Margin = new Thickness(0, 18, 0, 0);
        col.Children.Add(createRow);
        col.Children.Add(new TextBlock { Text = "press Enter to create it and send the capture there", FontSize = 11, Foreground = B("#8A93A3"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });

        col.Children.Add(new TextBlock { Text = $"Esc keeps it in \"{currentTitle}\"", FontSize = 11, Foreground = B("#6B7686"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) });
        // CANCEL discards the capture entirely, so it gets a destructive color instead of Esc's neutral grey.
        if (onCancel is not null)
        {
            var cancel = new System.Windows.Controls.Button { Content = "✕  CANCEL — don't keep this capture", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(14, 7, 14, 7),
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = B("#E08D86"), Background = Brushes.Transparent, BorderBrush = B("#5A3A44"), BorderThickness = new Thickness(1.2) };
            // CloseNow runs after onCancel, so keywords picked before cancelling are still
            // stamped.
            cancel.Click += (_, _) => { onCancel(); CloseNow(); };
            col.Children.Add(cancel);
        }

        // Backdrop: near-black -> blue-tinted, with a hairline border
        var border = new Border
        {
            Background = new LinearGradientBrush(Color.FromRgb(27, 38, 55), Color.FromRgb(18, 26, 40), 90),
            BorderBrush = B("#31435F"), BorderThickness = new Thickness(1.4), CornerRadius = new CornerRadius(20),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 30, ShadowDepth = 6, Opacity = 0.55 },
            Child = new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } // scrolls if content outgrows the screen
        };
        Content = border;

        // A second Loaded handler; WPF runs handlers in subscription order, so this runs after the
        // positioning handler.
        Loaded += (_, _) =>
        {
            // Keep the card out of screen captures.
            Interop.ExcludeFromCapture(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        };

        // Render this card into the app data folder for inspection.
        ContentRendered += (_, _) => DumpRenderForInspection();

        // Every timer expiry closes through CloseNow.
        _life.Tick += (_, _) => CloseNow();
        _life.Start();
        MouseEnter += (_, _) => _life.Stop(); // while hovering, the countdown pauses
        // DispatcherTimer.Start after Stop begins a fresh 18-second interval. Leaving also
        // restarts the countdown after a chip tap, a search or typing had stopped it.
        MouseLeave += (_, _) => _life.Start(); // leaving resumes it
        // PreviewKeyDown tunnels, so the window sees these keys before the focused text box. Esc
        // closes without routing. Enter sends the suggested chain only when no text box has focus,
        // so Enter in search, create or the keyword box never routes the capture.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) CloseNow();                                                  // explicit reject: keep the current default
            // Enter = the 1st SUGGESTED chain — BUT never while you're typing keywords in the
            // "✎ your own…" box: Enter there must not teach + close mid-stamp.
            if (e.Key == Key.Enter && !_find.IsKeyboardFocused && !create.IsKeyboardFocused
                && _kwBox?.IsKeyboardFocused != true) { _sendTo(suggestedId, suggestedTitle, false); CloseNow(); }
        };
    }

    /// <summary>
    /// DockPanel docks the label on the left by default, and LastChildFill lets the box take the
    /// remaining width.
    /// </summary>
    static DockPanel LabeledRow(string label, Brush labelBrush, System.Windows.Controls.TextBox box) => new()
    {
        LastChildFill = true,
        Margin = new Thickness(0, 6, 0, 0),
        Children = { new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.ExtraBold, Foreground = labelBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) }, box }
    };

    void FillResults()
    {
        _results.Children.Clear();
        var q = _find.Text.Trim();
        // An empty or whitespace query leaves the list empty and does not touch the timer.
        if (q.Length < 1) return;
        _life.Stop(); // browsing results = viewing the toast; don't let the countdown fight the click
        // Case-insensitive substring match over the titles, keeping the first five in the order of
        // the full chain list.
        foreach (var c in _all.Where(c => c.Title.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(5))
        {
            var (id, title) = c;
            var row = Btn3D(V("#46587A", "#36435C"), B("#232E40"),
                new TextBlock { Text = "⇒  " + title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis },
                new Thickness(12, 7, 12, 8), HorizontalAlignment.Left);
            row.Margin = new Thickness(0, 6, 0, 0);
            row.ToolTip = $"Send this capture to \"{title}\" and make it the default";
            // Passing true here makes the chosen chain the default as well.
            row.Click += (_, _) => { _sendTo(id, title, true); CloseNow(); };
            _results.Children.Add(row);
        }
    }

    // Closing the card saves the picked keywords once, however often they were toggled.
    void CloseNow()
    {
        // Later calls return at once, so a timer tick during a click, or Close raising further
        // events, cannot stamp or close twice.
        if (_closed) return;
        _closed = true; // reentrancy guard
        _life.Stop();
        // keep-open-then-save-on-close: UNION of the picked chips + the free box -> one stamp
        if (!_stamped && _stampKeywords is not null)
        {
            // Picked words, in set enumeration order, are followed by the box's words split on
            // spaces and commas. Example: picks {invoice, tax} and a box holding "q3, receipts"
            // give "invoice tax q3 receipts". A word that is both picked and typed appears twice.
            var all = string.Join(" ", _picked.Concat((_kwBox?.Text ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))).Trim();
            // _stamped is set before the call, so a throwing callback is not retried; its
            // exception is swallowed so Close still runs.
            if (all.Length > 0) { _stamped = true; try { _stampKeywords(all); } catch { } } // best-effort: never block the close
        }
        Close();
    }

    /// <summary>
    /// Render this window's content at 96 DPI into
    /// <c>%LOCALAPPDATA%\TotalRecall\route_toast_render.png</c>.
    /// No-op until the content has been laid out.
    /// </summary>
    void DumpRenderForInspection()
    {
        // Any failure is written to the log instead of being thrown from the render event.
        try
        {
            // Until layout gives the content a nonzero size, there is nothing to render.
            if (Content is not FrameworkElement root || root.ActualWidth < 1 || root.ActualHeight < 1) return;
            // Rounding up keeps fractional sizes from being cropped: 412.6 becomes 413 pixels.
            int pw = (int)Math.Ceiling(root.ActualWidth), ph = (int)Math.Ceiling(root.ActualHeight);
            // At 96 DPI, one pixel matches one device-independent unit, so the image has the
            // layout size regardless of screen scaling.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(pw, ph, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(root);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall");
            // File.Create overwrites the previous render each time the card is shown.
            using var fs = System.IO.File.Create(System.IO.Path.Combine(dir, "route_toast_render.png"));
            enc.Save(fs);
            Log.Write("RouteToast self-render saved");
        }
        catch (Exception ex) { Log.Write($"RouteToast render dump failed: {ex.Message}"); }
    }
}
