using System.Windows;
using System.Windows.Input;

namespace Recall;

/// <summary>
/// Modal editor for a skill: the name on top, the instruction below it with a live word/char count, and
/// Save/Cancel at the bottom. Ctrl+Enter saves.
///
/// Usage: <c>new SkillEditor(name, instruction) { Owner = this }</c>, then
/// <c>ShowDialog()</c>; on <c>true</c> read <see cref="SkillName"/> / <see cref="Instruction"/>.
/// </summary>
public partial class SkillEditor : Window
{
    public string SkillName => NameBox.Text.Trim();
    public string Instruction => InstrBox.Text.Trim();

    public SkillEditor(string name, string instruction, bool isNew = false)
    {
        InitializeComponent();
        NameBox.Text = name;
        InstrBox.Text = instruction;
        HeaderText.Text = isNew ? "🛠️  New skill" : "🛠️  Edit skill";
        Title = isNew ? "New skill" : "Edit skill";
        InstrBox.TextChanged += (_, _) => UpdateCount();
        Loaded += (_, _) =>
        {
            UpdateCount();
            // A new, unnamed skill starts in the name box; otherwise the caret goes to the end of
            // the instruction for appending.
            if (string.IsNullOrWhiteSpace(name)) NameBox.Focus(); else { InstrBox.Focus(); InstrBox.CaretIndex = InstrBox.Text.Length; }
        };
    }

    private void UpdateCount()
    {
        var chars = InstrBox.Text.Length;
        // A null separator splits on any whitespace, and dropping empty entries keeps runs of
        // spaces or newlines from counting as words.
        var words = InstrBox.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        CountText.Text = $"{words} words · {chars} chars";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Validation reads the trimmed values, so a whitespace-only name or instruction keeps the
        // dialog open and focuses the offending box.
        if (string.IsNullOrWhiteSpace(SkillName)) { NameBox.Focus(); return; }
        if (string.IsNullOrWhiteSpace(Instruction)) { InstrBox.Focus(); return; }
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter is left to the instruction box, which accepts returns; only Ctrl+Enter
        // saves, and handling it stops the newline being inserted.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) { Ok_Click(sender, e); e.Handled = true; }
    }
}
