/*
 * Modal prompt for a single name: it shows the prompt and preset, selects the text on load, and
 * only closes with DialogResult true once the trimmed Value is non-blank.
 */
using System.Windows;

namespace Recall;

public partial class NameDialog : Window
{
    public string Value => Input.Text.Trim();

    public NameDialog(string prompt, string preset = "")
    {
        InitializeComponent();
        Prompt.Text = prompt;
        Input.Text = preset;
        Loaded += (_, _) => { Input.Focus(); Input.SelectAll(); };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Blank input keeps the dialog open and returns focus to the box.
        if (string.IsNullOrWhiteSpace(Value)) { Input.Focus(); return; }
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
