/*
 * Shows a preview of the card blocks passed in, lets the user enter recipients, a subject and a
 * note, and sends the message through EmailService. The constructor fills the fields and builds
 * the preview once. Send_Click builds a plain-text part (the note plus the fallback text) and an
 * HTML part from BuildHtml, naming each block image with a cid in the same order BuildHtml numbers
 * them. The To box suggests contacts for the segment after the last comma or semicolon, and
 * _pickingSuggestion mutes that suggester while ApplySuggestion rewrites the box. After a
 * successful send the recipient is remembered, the Sent* properties are set and DialogResult
 * becomes true.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Recall;

/// <summary>
/// The one place compose-an-email happens. The body is the user's own note above
/// the card blocks handed in; "Send" posts via the configured email account.
/// </summary>
public partial class EmailComposeWindow : Window
{
    /// <summary>
    /// Source of the email config and app password, and the contact list used for suggestions and
    /// for saving recipients.
    /// </summary>
    private readonly Store _store;
    /// <summary>
    /// File paths sent as real attachments; entry i is paired with attachNames[i] in the
    /// constructor.
    /// </summary>
    private readonly IReadOnlyList<string> _attachments;
    /// <summary>
    /// Drives the preview, the HTML body and the inline image list, so its order fixes the cid
    /// numbering.
    /// </summary>
    private readonly IReadOnlyList<MailBlock> _blocks;
    /// <summary>
    /// Appended after the note in the plain-text part of the message.
    /// </summary>
    private readonly string _textFallback;

    /// <summary>Set while we write ToBox programmatically so the change doesn't
    /// re-trigger the suggester.</summary>
    private bool _pickingSuggestion;

    /// <summary>
    /// These stay null unless a send succeeds, so a caller should read them only after DialogResult
    /// is true.
    /// </summary>
    public string? SentTo { get; private set; }
    public string? SentSubject { get; private set; }

    /// <summary>Display name per attachment path, so the Send step can compose MIME
    /// filenames from the names the bar shows, not just file.Name.</summary>
    private readonly Dictionary<string, string> _attachAs =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>The Message-ID of what was sent.</summary>
    public string? SentMessageId { get; private set; }

    /// <summary>
    /// presetTo overrides the remembered recipient; attachNames supplies the display names for the
    /// attachment list.
    /// </summary>
    public EmailComposeWindow(Store store, string subject, string textFallback,
        IReadOnlyList<MailBlock> blocks, IReadOnlyList<string> attachments,
        IReadOnlyList<string> attachNames,
        string? presetTo = null, string? attachNote = null)
    {
        InitializeComponent();
        _store = store;
        _blocks = blocks;
        _attachments = attachments;
        _textFallback = textFallback;
        SubjectBox.Text = subject;
        ToBox.Text = presetTo ?? EmailService.LoadCfg(store).To;   // remember your recipient

        // With one attachment and no note this reads "1 file attachment (the real files; pictures
        // are also in the message):"; with three it says "attachments". A null attachNote adds
        // nothing.
        AttachHeader.Text = $"{attachments.Count} file attachment" +
            $"{(attachments.Count == 1 ? "" : "s")} (the real files; pictures are also " +
            $"in the message){attachNote}:";
        AttachList.ItemsSource = attachNames;
        // Pairs paths with names only up to the shorter list, so a path without a matching name
        // gets no entry in _attachAs.
        for (int i = 0; i < attachments.Count && i < attachNames.Count; i++)
            _attachAs[attachments[i]] = attachNames[i];
        // The bar is hidden only when there are no attachments and no note, so a note alone still
        // shows it.
        AttachBar.Visibility = attachments.Count == 0 && attachNote == null
            ? Visibility.Collapsed : Visibility.Visible;
        BuildPreview();
        // Both focus calls run, so focus ends in the note box.
        Loaded += (_, _) => { ToBox.Focus(); BodyBox.Focus(); };
    }

    /// <summary>What you see = the email (WYSIWYG): card blocks, image + button url.</summary>
    private void BuildPreview()
    {
        // Clearing first means a repeated call rebuilds the cards instead of adding them twice.
        PreviewPanel.Children.Clear();
        foreach (var b in _blocks)
        {
            var card = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.White,
                CornerRadius = new System.Windows.CornerRadius(10),
                BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                    .ConvertFromString("#E3E0D6")!,
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(12, 10, 12, 12),
                Margin = new System.Windows.Thickness(0, 0, 0, 10),
            };
            var stack = new System.Windows.Controls.StackPanel();
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = b.Title, FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 13.5,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                    .ConvertFromString("#2C2C2A")!,
            });
            // Sub is read through Length, so it must not be null; an empty one adds no line.
            if (b.Sub.Length > 0)
                stack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = b.Sub, FontSize = 11.5, Margin = new System.Windows.Thickness(0, 1, 0, 0),
                    Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                        .ConvertFromString("#8A8577")!,
                });
            // The image is shown only if the file exists. A load error is logged and the card is
            // shown without its picture.
            if (b.ImagePath != null && File.Exists(b.ImagePath))
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new System.Uri(b.ImagePath);
                    // OnLoad reads the whole file during EndInit, so the file is not kept open
                    // afterwards. Freeze makes the bitmap immutable.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 1100;   // sharp at the email's max width
                    bmp.EndInit();
                    bmp.Freeze();
                    stack.Children.Add(new System.Windows.Controls.Border
                    {
                        CornerRadius = new System.Windows.CornerRadius(8),
                        Margin = new System.Windows.Thickness(0, 8, 0, 0),
                        ClipToBounds = true,
                        Child = new System.Windows.Controls.Image
                        {
                            Source = bmp, Stretch = System.Windows.Media.Stretch.Uniform,
                            MaxHeight = 300,
                        },
                    });
                }
                catch (System.Exception ex) { Log.Write("email preview img: " + ex.Message); }
            // The URL is shown as plain coloured text, not as a clickable link.
            if (b.Url != null)
                stack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = b.Url, FontSize = 12, Margin = new System.Windows.Thickness(0, 6, 0, 0),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                        .ConvertFromString("#185FA5")!,
                });
            card.Child = stack;
            PreviewPanel.Children.Add(card);
        }
    }

    /// <summary>Cards as email HTML: title, subtitle, inline image and link per block.</summary>
    private string BuildHtml(string note)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("<html><body style=\"margin:0;padding:24px;background:#F6F4EE;\">")
          .Append("<div style=\"max-width:640px;margin:auto;font-family:'Segoe UI',Arial,sans-serif;color:#2C2C2A;font-size:14.5px;line-height:1.55;\">");
        // The note is trimmed and HTML-encoded, and pre-wrap keeps its line breaks. A note that is
        // only whitespace adds no paragraph.
        if (note.Trim().Length > 0)
            sb.Append("<p style=\"margin:0 0 18px 0;white-space:pre-wrap;\">")
              .Append(System.Net.WebUtility.HtmlEncode(note.Trim())).Append("</p>");
        // Counts only the blocks that have an image. For blocks [image, none, image] the tags are
        // cid:img0 and cid:img1, and Send_Click must number its inline images the same way.
        int idx = 0;
        foreach (var b in _blocks)
        {
            sb.Append("<div style=\"background:#FFFFFF;border:1px solid #E3E0D6;border-radius:12px;padding:16px;margin:0 0 14px 0;\">")
              .Append("<div style=\"font-weight:600;font-size:15px;\">")
              .Append(System.Net.WebUtility.HtmlEncode(b.Title)).Append("</div>");
            if (b.Sub.Length > 0)
                sb.Append("<div style=\"color:#8A8577;font-size:12px;margin:2px 0 0 0;\">")
                  .Append(System.Net.WebUtility.HtmlEncode(b.Sub)).Append("</div>");
            // Emitted whenever ImagePath is set, which is the same condition Send_Click uses to
            // add the inline image.
            if (b.ImagePath != null)
                sb.Append($"<img src=\"cid:img{idx++}\" style=\"max-width:100%;border-radius:8px;margin-top:10px;\"/>");
            if (b.Url != null)
                sb.Append("<div style=\"margin-top:8px;\"><a href=\"").Append(b.Url)
                  .Append("\" style=\"color:#185FA5;\">")
                  .Append(System.Net.WebUtility.HtmlEncode(b.Url)).Append("</a></div>");
            sb.Append("</div>");
        }
        // The footer comes after all the cards and closes the wrapper div, body and html.
        sb.Append("<div style=\"color:#A9A493;font-size:11.5px;margin-top:6px;\">Sent from <span style=\"color:#2D6CDF;font-weight:700;\">Link</span><span style=\"color:#E1662B;font-weight:700;\">Lore</span> — your second memory.</div>").Append("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Checks run in order: a recipient, then a configured account, then a saved app password. Each
    /// failure shows a red status and returns while the button is still enabled.
    /// </summary>
    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        string to = ToBox.Text.Trim();
        if (to.Length == 0) { Status("Add a recipient first.", true); return; }
        if (!EmailService.IsConfigured(_store))
        { Status("Set up your email account first (Email settings…).", true); return; }
        var cfg = EmailService.LoadCfg(_store);
        string? pwd = EmailService.GetAppPassword(_store);
        if (string.IsNullOrEmpty(pwd))
        { Status("No app password saved — open Email settings…", true); return; }

        // Disabled during the await so a second click cannot start another send. It is re-enabled
        // only on failure, because success closes the window.
        SendBtn.IsEnabled = false;
        Status("Sending…", false);
        try
        {
            var inlines = new List<EmailService.InlineImage>();
            // Mirrors idx in BuildHtml, so the nth block with an image gets the name img{n}.
            int ci = 0;
            foreach (var b in _blocks)
                if (b.ImagePath != null) inlines.Add(new EmailService.InlineImage(b.ImagePath, $"img{ci++}"));
            // Plain-text part: the note, then the card lines as readable text, so a
            // plain-text mail client still gets the cards.
            string plain = (BodyBox.Text.Trim().Length > 0 ? BodyBox.Text.Trim() + "\n" : "")
                           + _textFallback;
            // BuildHtml gets the untrimmed note and trims it itself.
            SentMessageId = await EmailService.SendAsync(cfg, pwd, to, SubjectBox.Text, plain,
                BuildHtml(BodyBox.Text), inlines, _attachments, _attachAs);
            // Reached only after SendAsync returns, so a failed send does not replace the saved
            // recipient. The whole To string, even if it lists several addresses, becomes the new
            // default.
            EmailService.SaveCfg(_store, cfg with { To = to });   // remember your recipient
            foreach (var raw in to.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries
                                                          | System.StringSplitOptions.TrimEntries))
                _store.UpsertContact(raw, null, "sent", true);   // save recipient (by email)
            SentTo = to;
            SentSubject = SubjectBox.Text;
            DialogResult = true;
            Close();
        }
        catch (System.Exception ex)
        {
            Status("Couldn't send: " + ex.Message, true);
            SendBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Send_Click reloads the config and password on every click, so changes made here apply to the
    /// next send.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        new EmailSettingsWindow(_store) { Owner = this }.ShowDialog();
    }

    /// <summary>Live address autocomplete from your contacts, for the LAST
    /// comma-separated segment being typed.</summary>
    private void To_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Skips the text change that ApplySuggestion makes itself, so picking a suggestion does
        // not reopen the list.
        if (_pickingSuggestion) return;
        string seg = CurrentSegment();
        if (seg.Length < 2) { SuggestPopup.IsOpen = false; return; }
        // Asks for at most 8 matches. Each entry is "name  <email>" or the bare email, the two
        // forms ApplySuggestion parses back.
        var hits = _store.SearchContacts(seg, 8);
        if (hits.Count == 0) { SuggestPopup.IsOpen = false; return; }
        SuggestList.ItemsSource = hits.Select(h =>
            h.name.Length > 0 ? h.name + "  <" + h.email + ">" : h.email).ToList();
        // Preselecting the first entry lets Enter or Tab pick it right away.
        SuggestList.SelectedIndex = 0;
        SuggestPopup.IsOpen = true;
    }

    /// <summary>Keyboard for the dropdown: ↓/↑ move, Enter/Tab pick, Esc closes.
    /// Enter with the dropdown open must pick an address, NOT send the mail.</summary>
    private void To_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // While the popup is closed, keys are left unhandled and keep their normal meaning.
        if (!SuggestPopup.IsOpen) return;
        switch (e.Key)
        {
            case System.Windows.Input.Key.Down:
                // Clamped so the selection stops at the last entry; Up stops at the first.
                SuggestList.SelectedIndex = System.Math.Min(
                    SuggestList.SelectedIndex + 1, SuggestList.Items.Count - 1);
                e.Handled = true; break;
            case System.Windows.Input.Key.Up:
                SuggestList.SelectedIndex = System.Math.Max(
                    SuggestList.SelectedIndex - 1, 0);
                e.Handled = true; break;
            case System.Windows.Input.Key.Enter:
            case System.Windows.Input.Key.Tab:
                // Marking the key handled keeps Enter from sending the mail and Tab from moving
                // focus.
                ApplySuggestion(); e.Handled = true; break;
            case System.Windows.Input.Key.Escape:
                SuggestPopup.IsOpen = false; e.Handled = true; break;
        }
    }

    private void Suggest_Pick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => ApplySuggestion();

    /// <summary>Replaces the segment being typed with the email of the picked
    /// "name &lt;email&gt;" line (or the bare email when there's no name).</summary>
    private void ApplySuggestion()
    {
        // Does nothing when no entry is selected.
        if (SuggestList.SelectedItem is not string line) return;
        int lt = line.LastIndexOf('<');
        string pick = lt >= 0 ? line[(lt + 1)..].TrimEnd('>') : line;
        string full = ToBox.Text;
        int start = SegmentStart(full);
        // Setting Text raises TextChanged at once, so the flag must be set around the assignment.
        _pickingSuggestion = true;
        ToBox.Text = full[..start] + pick;
        _pickingSuggestion = false;
        ToBox.CaretIndex = ToBox.Text.Length;
        SuggestPopup.IsOpen = false;
    }

    /// <summary>The last comma-separated recipient segment (trimmed).</summary>
    private string CurrentSegment()
        => ToBox.Text[SegmentStart(ToBox.Text)..].Trim();

    /// <summary>Start index of the comma-separated segment being typed.</summary>
    private static int SegmentStart(string text)
    {
        int idx = System.Math.Max(text.LastIndexOf(','), text.LastIndexOf(';'));
        return idx < 0 ? 0 : idx + 1;
    }

    private void Status(string msg, bool error)
    {
        StatusText.Text = msg;
        // Errors show in red and progress or success in green.
        StatusText.Foreground = error ? System.Windows.Media.Brushes.IndianRed
                                      : System.Windows.Media.Brushes.SeaGreen;
    }

    /// <summary>
    /// Leaves SentTo, SentSubject and SentMessageId null, so the caller sees that nothing was sent.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    { DialogResult = false; Close(); }
}
