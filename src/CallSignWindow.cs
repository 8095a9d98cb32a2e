/*
 * A borderless, always-on-top WPF dialog that lets the user claim an email address as their call
 * sign in three steps: type email and name, type the six-digit code that was mailed, then see the
 * confirmed state, where they can rename or remove it. All three steps are StackPanels built once
 * in the constructor; Step shows exactly one of them and hides the error line. Server work goes
 * through the async CallSign methods, and every handler checks and sets _busy, so a second click,
 * Enter or Esc during a pending request does nothing. The caller hears about results through two
 * callbacks: _changed after a verify or a removal, and _nameChanged whenever a new name is
 * accepted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Recall;

/// <summary>
/// The call sign window.
///
/// A call sign = a verified email. One window, three states: enter email ->
/// enter the 6-digit code we emailed -> done (change email / remove). It shows on
/// the card, senders can find you by it, chains land in your ZalveMex. Remove it
/// and nobody finds you by it any more.
/// </summary>
public sealed class CallSignWindow : Window
{
    private readonly Store _store;
    private readonly Action _changed;               // tell the caller to refresh
    private readonly Action<string> _nameChanged;   // tell the caller the name changed
    private readonly TextBox _email, _name, _code, _doneName;
    /// <summary>
    /// Last name known to be stored, kept trimmed; DoneAsync compares the edited name against it so
    /// that an unchanged name sends no request.
    /// </summary>
    private string _savedName;
    private readonly TextBlock _err = new(), _codeHint = new(), _doneLine = new();
    private readonly StackPanel _stepEmail = new(), _stepCode = new(), _stepDone = new();
    /// <summary>
    /// Set only while a CallSign request is awaited, and cleared in each finally, so even an early
    /// return on error releases it.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// FindResource throws if the key is missing, so every token named in this window must exist in
    /// the application resources.
    /// </summary>
    private static Brush Tok(string key) => (Brush)Application.Current.FindResource(key);

    public CallSignWindow(Store store, string callName, Action changed, Action<string> nameChanged)
    {
        _store = store;
        _changed = changed;
        _nameChanged = nameChanged;
        // Trimmed here while the text boxes get the raw callName. With "Ana " the box shows "Ana
        // ", DoneAsync trims it to "Ana", which equals _savedName, so nothing is saved.
        _savedName = callName.Trim();
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF only allows AllowsTransparency with WindowStyle.None; together with the transparent
        // background, the rounded card and its drop shadow become the whole visible window.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = true;
        Title = "ZalveMex — your call sign";
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = (FontFamily)Application.Current.FindResource("Sans");

        var panel = new StackPanel { Margin = new Thickness(26, 22, 26, 22), Width = 420 };

        // ---- Title bar: the mark + close.
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var close = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Cursor = Cursors.Hand,
            ToolTip = "Close (Esc)",
            Background = Tok("Surface2"), BorderBrush = Tok("Border"), BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = "✕", FontSize = 11, FontWeight = FontWeights.Bold,
                Foreground = Tok("Text2"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        close.MouseEnter += (_, _) => close.Background = Tok("Well");
        close.MouseLeave += (_, _) => close.Background = Tok("Surface2");
        // Ignored while a request runs, so the window cannot close under an awaiting handler.
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (!_busy) Close(); };
        head.Children.Add(close);
        // Docking the button right leaves the heading, added last, to fill the rest of the
        // DockPanel.
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(new TextBlock
        {
            Text = "📇  Y O U R   C A L L   S I G N",
            FontSize = 10.5, FontWeight = FontWeights.Black,
            Foreground = Ui.Brush("#B7791F"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(head);

        // ---- step 1: email + name
        _stepEmail.Children.Add(new TextBlock
        {
            Text = "Your email becomes your call sign. It shows at the top of ZalveMex, " +
                   "and other ZalveMex users can send chains straight to you with it.",
            FontSize = 13.5, Foreground = Tok("Text"), TextWrapping = TextWrapping.Wrap,
        });
        _email = Field("you@example.com");
        // Prefilled from the stored call sign, so "Change email" from step 3 starts from the
        // current address.
        _email.Text = CallSign.Email(store);
        _stepEmail.Children.Add(Label("Your email"));
        _stepEmail.Children.Add(Boxed(_email));

        _name = Field("Your name");
        _name.Text = callName;
        _stepEmail.Children.Add(Label("Your name — what senders see"));
        _stepEmail.Children.Add(Boxed(_name));

        _stepEmail.Children.Add(Note("🔒 We email you a 6-digit code to prove the address is " +
            "yours — so nobody else can claim it. No password, no newsletter. ZalveMex works " +
            "the same if you skip this."));

        // The tasks are discarded; failures come back as error strings that the handlers show
        // through Err.
        _stepEmail.Children.Add(Actions(
            ("Not now", false, new Action(() => { if (!_busy) Close(); })),
            ("Send my code  ▸", true, new Action(() => _ = SendCodeAsync()))));

        panel.Children.Add(_stepEmail);

        // ---- step 2: the code
        _stepCode.Visibility = Visibility.Collapsed;
        _codeHint.FontSize = 13.5;
        _codeHint.Foreground = Tok("Text");
        _codeHint.TextWrapping = TextWrapping.Wrap;
        _stepCode.Children.Add(_codeHint);

        _code = Field("123456");
        _code.FontSize = 22;
        _code.FontWeight = FontWeights.Bold;
        // Limits typing only; ConfirmAsync still strips non-digits and checks the length itself.
        _code.MaxLength = 6;
        _code.HorizontalContentAlignment = HorizontalAlignment.Center;
        _stepCode.Children.Add(Label("The code"));
        _stepCode.Children.Add(Boxed(_code));

        var again = new TextBlock
        {
            Text = "Didn't get it? Send it again ›", FontSize = 12,
            Foreground = Tok("Text3"), Cursor = Cursors.Hand, Margin = new Thickness(0, 8, 0, 0),
        };
        again.MouseEnter += (_, _) => again.Foreground = Tok("Info");
        again.MouseLeave += (_, _) => again.Foreground = Tok("Text3");
        // Resend goes through the same path as the first send and rereads the step-1 email box,
        // which is hidden but keeps the last address typed.
        again.MouseLeftButtonUp += (_, e) => { e.Handled = true; _ = SendCodeAsync(); };
        _stepCode.Children.Add(again);

        _stepCode.Children.Add(Actions(
            ("‹ Back", false, new Action(() => { if (!_busy) Step(_stepEmail); })),
            ("Confirm  ▸", true, new Action(() => _ = ConfirmAsync()))));

        panel.Children.Add(_stepCode);

        // ---- step 3: you're verified
        _stepDone.Visibility = Visibility.Collapsed;
        _doneLine.FontSize = 15;
        _doneLine.FontWeight = FontWeights.SemiBold;
        _doneLine.Foreground = Tok("Success");
        _doneLine.TextWrapping = TextWrapping.Wrap;
        _stepDone.Children.Add(_doneLine);
        _stepDone.Children.Add(Note("Other ZalveMex users send to this address and it lands " +
            "straight in your ZalveMex, encrypted. Anyone else still gets an email invite."));

        _doneName = Field("Your name");
        _doneName.Text = callName;
        // Changes here are only written by DoneAsync; closing another way drops them.
        _stepDone.Children.Add(Label("Your name — what senders see (saved when you press Done)"));
        _stepDone.Children.Add(Boxed(_doneName));

        var leave = new TextBlock
        {
            Text = "Remove me from the list", FontSize = 12,
            Foreground = Tok("Text3"), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "ZalveMex forgets your call sign and anything waiting for you; nobody can " +
                      "find you by it any more",
        };
        leave.MouseEnter += (_, _) => leave.Foreground = Ui.Brush("#B42318");
        leave.MouseLeave += (_, _) => leave.Foreground = Tok("Text3");
        leave.MouseLeftButtonUp += (_, e) => { e.Handled = true; _ = LeaveAsync(); };
        var doneActions = Actions(
            ("Change email", false, new Action(() => { if (!_busy) Step(_stepEmail); })),
            ("Done", true, new Action(() => _ = DoneAsync())));
        // The Actions dock has LastChildFill off and docks its pills right, so this link, docked
        // left and added last, sits alone at the far left.
        DockPanel.SetDock(leave, Dock.Left);
        doneActions.Children.Add(leave);
        _stepDone.Children.Add(doneActions);

        panel.Children.Add(_stepDone);

        // ---- error line
        _err.FontSize = 12.5;
        _err.Foreground = Ui.Brush("#B42318");
        _err.TextWrapping = TextWrapping.Wrap;
        _err.Margin = new Thickness(0, 10, 0, 0);
        _err.Visibility = Visibility.Collapsed;
        panel.Children.Add(_err);

        // ---- card
        var card = new Border
        {
            Background = Tok("Surface"), BorderBrush = Tok("Border"), BorderThickness = new Thickness(1.2),
            CornerRadius = new CornerRadius(16),
            Child = panel,
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.3 },
        };
        Content = card;

        PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown tunnels from the window, so Esc and Enter are taken before the
            // focused TextBox sees them.
            if (e.Key == Key.Escape && !_busy) { e.Handled = true; Close(); return; }
            if (e.Key == Key.Enter && !_busy)
            {
                e.Handled = true;
                // Enter follows the visible step; when neither step 1 nor step 2 is visible it
                // acts as Done.
                if (_stepEmail.IsVisible) _ = SendCodeAsync();
                else if (_stepCode.IsVisible) _ = ConfirmAsync();
                else _ = DoneAsync();
            }
        };

        // The window has no title bar, so let it be dragged by any empty area.
        MouseLeftButtonDown += (_, e) =>
        {
            // Don't swallow clicks on things we've put there.
            for (DependencyObject d = e.OriginalSource as DependencyObject; d != null && d != this; d = VisualTreeHelper.GetParent(d))
            {
                // Walks from the clicked element up to the window; anything with a hand cursor, or
                // a text box, keeps its click and no drag starts.
                if (d is FrameworkElement f && (f.Cursor == Cursors.Hand || f is TextBox)) return;
            }
            // DragMove throws when the left button is no longer down, which can happen here, so
            // that case is ignored.
            try { DragMove(); } catch { }
        };

        // Already verified once? Open on step 3.
        if (CallSign.IsConfirmed(store))
        {
            // A confirmed call sign opens straight on step 3 with the stored address.
            _doneLine.Text = "✓ Your call sign is " + CallSign.Email(store);
            Step(_stepDone);
        }

        Loaded += (_, _) =>
        {
            // Activate brings the window forward so that focusing the email box on the next line
            // actually gives it the keyboard.
            Activate();
            if (_stepEmail.IsVisible) { _email.Focus(); Keyboard.Focus(_email); }
        };
    }

    /// <summary>
    /// Switching steps also clears any old error and puts focus in that step's input; selecting the
    /// code lets a new code overwrite the old one.
    /// </summary>
    private void Step(StackPanel step)
    {
        foreach (var s in new[] { _stepEmail, _stepCode, _stepDone })
            s.Visibility = ReferenceEquals(s, step) ? Visibility.Visible : Visibility.Collapsed;
        _err.Visibility = Visibility.Collapsed;
        if (ReferenceEquals(step, _stepEmail)) _email.Focus();
        else if (ReferenceEquals(step, _stepCode)) { _code.Focus(); _code.SelectAll(); }
    }

    private async Task SendCodeAsync()
    {
        if (_busy) return;
        var email = _email.Text.Trim();
        if (!EmailRx.IsMatch(email))
        {
            Err("Type your email address — like name@gmail.com.");
            _email.Focus();
            return;
        }
        _busy = true;
        Err(null);
        try
        {
            (string? error, string? debugCode) = await CallSign.StartAsync(email);
            if (error != null) { Err(error); return; }
            _codeHint.Text = $"We sent a 6-digit code to {email}. Type it here — it works for 15 minutes. (Check spam if it isn't there in a minute.)";
            // Clears a code left from an earlier send, or prefills the code that the test relay
            // handed back.
            _code.Text = debugCode ?? "";
            if (debugCode != null) Log.Write("[callsign] test relay handed the code back (no email in local tests)");
            Step(_stepCode);
        }
        finally { _busy = false; }
    }

    private async Task ConfirmAsync()
    {
        if (_busy) return;
        // Keeps digits only, so a pasted "12 34-56" becomes "123456"; anything not six digits long
        // is rejected before the request.
        var code = new string(_code.Text.Where(char.IsDigit).ToArray());
        if (code.Length != 6)
        {
            Err("Type the 6-digit code from the email.");
            _code.Focus();
            return;
        }
        _busy = true;
        Err(null);
        try
        {
            // Verify uses the address from the step-1 box and the name from step 1, not from the
            // step-3 name box.
            var error = await CallSign.VerifyAsync(_store, _email.Text.Trim(), code, _name.Text.Trim());
            if (error != null) { Err(error); return; }
            _doneLine.Text = "✓ Your call sign is " + CallSign.Email(_store);
            _savedName = _name.Text.Trim();       // verify took the name with the code
            _doneName.Text = _savedName;
            _nameChanged(_savedName);
            Step(_stepDone);
            // The caller is told after the window has switched to step 3, so its refresh sees the
            // confirmed state.
            _changed();
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Closes the window, saving the step-3 name first only when it differs from _savedName and the
    /// call sign is confirmed.
    /// </summary>
    private async Task DoneAsync()
    {
        if (_busy) return;

        // Renaming afterwards: save it if it changed.
        var name = _doneName.Text.Trim();
        if (name != _savedName && CallSign.IsConfirmed(_store))
        {
            _busy = true;
            try
            {
                var error = await CallSign.SetNameAsync(_store, name);
                // On failure the window stays open with the error, so the user can retry or close
                // it.
                if (error != null) { Err($"Couldn't save the name — {error}"); return; }
                _savedName = name;
                // _savedName moves only after a successful save, so a failed save is tried again
                // on the next Done.
                _nameChanged(name);
            }
            finally { _busy = false; }
        }
        Close();
    }

    /// <summary>
    /// Asks for confirmation, then calls ForgetAsync; only a Yes answer and a null error lead to
    /// _changed and closing.
    /// </summary>
    private async Task LeaveAsync()
    {
        if (_busy) return;
        var go = MessageBox.Show(this,
            "Remove your call sign? Nobody will be able to find you by it, and anything " +
            "waiting for you is dropped. You can claim it again any time.",
            "Remove call sign", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (go != MessageBoxResult.Yes) return;
        _busy = true;
        try
        {
            var error = await CallSign.ForgetAsync(_store);
            if (error != null) { Err(error); return; }
            _changed();
            Close();
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// A null message hides the line; any other string, even an empty one, shows it.
    /// </summary>
    private void Err(string? s)
    {
        _err.Text = s ?? "";
        _err.Visibility = s == null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---- little element factories ------------------------------------

    private static TextBlock Label(string s) => new TextBlock
    {
        Text = s, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
        Foreground = Tok("Text2"), Margin = new Thickness(0, 12, 0, 4),
    };

    /// <summary>
    /// Tinted info box used for the reassurance text under steps 1 and 3.
    /// </summary>
    private static Border Note(string s) => new Border
    {
        CornerRadius = new CornerRadius(10), Background = Tok("SuccessBg"), Padding = new Thickness(12, 8, 12, 9),
        Margin = new Thickness(0, 14, 0, 0),
        Child = new TextBlock { Text = s, FontSize = 12, Foreground = Tok("Success"), TextWrapping = TextWrapping.Wrap },
    };

    /// <summary>
    /// The placeholder text is only the tooltip; the box starts empty unless the caller fills it.
    /// </summary>
    private static TextBox Field(string placeholder)
    {
        var tb = new TextBox
        {
            FontSize = 14, Padding = new Thickness(8, 6, 8, 6),
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Foreground = Tok("Text"),
            ToolTip = placeholder,
        };
        return tb;
    }

    /// <summary>
    /// Wraps a field in a rounded frame that follows focus; hover changes the border only while
    /// unfocused, so hover never hides the focus colour.
    /// </summary>
    private static Border Boxed(TextBox tb)
    {
        var box = new Border
        {
            CornerRadius = new CornerRadius(9), BorderBrush = Tok("Border"), BorderThickness = new Thickness(1),
            Background = Tok("Surface2"), Padding = new Thickness(2, 1, 2, 1),
            Child = tb,
        };
        tb.GotKeyboardFocus += (_, _) => { box.BorderBrush = Tok("Info"); box.Background = Tok("Surface"); };
        tb.LostKeyboardFocus += (_, _) => { box.BorderBrush = Tok("Border"); box.Background = Tok("Surface2"); };
        box.MouseEnter += (_, _) => { if (!tb.IsKeyboardFocused) box.BorderBrush = Tok("Text3"); };
        box.MouseLeave += (_, _) => { if (!tb.IsKeyboardFocused) box.BorderBrush = Tok("Border"); };
        return box;
    }

    /// <summary>
    /// Buttons dock right in reverse order, so they read left to right as passed: ("Not now",
    /// "Send") adds Send first at the far right, then Not now to its left.
    /// </summary>
    private static DockPanel Actions(params (string Text, bool Primary, Action Click)[] buttons)
    {
        var dock = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        foreach (var (text, primary, click) in Enumerable.Reverse(buttons))
        {
            var b = primary
                ? Pill(text, "#1B2638", "#2A3954", Ui.Brush("#F2B544"), click)
                : Pill(text, "#F7F6F1", "#ECEAE2", Tok("Text2"), click);
            b.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(b, Dock.Right);
            dock.Children.Add(b);
        }
        return dock;
    }

    /// <summary>
    /// Pill-shaped button made of a Border; the click runs on mouse-up, and hover swaps between the
    /// two given background colours.
    /// </summary>
    private static Border Pill(string text, string bg, string hover, Brush fg, Action click)
    {
        var b = new Border
        {
            CornerRadius = new CornerRadius(11), Padding = new Thickness(18, 8, 18, 9),
            Background = Ui.Brush(bg), Cursor = Cursors.Hand,
            Child = new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = fg },
        };
        b.MouseEnter += (_, _) => b.Background = Ui.Brush(hover);
        b.MouseLeave += (_, _) => b.Background = Ui.Brush(bg);
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    // A rough check to catch "send" on junk.
    private static readonly System.Text.RegularExpressions.Regex EmailRx =
        new(@"^[^@\s,;]+@[^@\s,;]+\.[^@\s,;]{2,}$", System.Text.RegularExpressions.RegexOptions.Compiled);
}
