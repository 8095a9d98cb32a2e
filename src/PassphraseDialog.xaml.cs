/*
 * Collects a passphrase in a WPF window. In confirm mode OK needs at least 8 characters and a
 * matching second box; otherwise any non-empty entry passes. Each failed check shows a message and
 * leaves the dialog open. Only a passing OK sets Value and returns DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;

namespace Recall;

/// <summary>
/// Ask for the passphrase a backup was sealed with, or — with confirm — have a new one typed
/// twice.
/// </summary>
public partial class PassphraseDialog : Window
{
    /// <summary>
    /// Stays empty unless OK passes its checks, so read it only after ShowDialog returns true.
    /// </summary>
    public string Value { get; private set; } = "";

    private readonly bool _confirm;

    public PassphraseDialog(string header, string blurb, bool confirm, string okText)
    {
        InitializeComponent();
        HeaderText.Text     = header;
        BlurbText.Text      = blurb;
        OkBtn.Content       = okText;
        _confirm            = confirm;
        ConfirmRow.Visibility = confirm ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) => Pw1.Focus();
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        var p = Pw1.Password;
        if (_confirm)
        {
            // The length check runs first, so a short mismatched pair reports length.
            if (p.Length < 8) { ErrText.Text = "Use at least 8 characters — this is the only way to open the backup."; return; }
            if (p != Pw2.Password) { ErrText.Text = "The two passphrases don't match."; return; }
        }
        else if (p.Length == 0) { ErrText.Text = "Enter the passphrase."; return; }
        Value        = p;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Cancel leaves Value unset.
    /// </summary>
    void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
