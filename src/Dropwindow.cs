/*
 * Code-behind for a small file-drop window that hands files to the main window. Dragging over it
 * highlights the drop zone only when the data holds file paths. A drop or the file picker passes
 * the paths to MainWindow.AddFilesToActiveChain and reports the count it returns. The other
 * handlers open the inbox folder, move the window by its title, or close it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace Recall
{
    public partial class DropWindow : Window
    {
        private readonly MainWindow _main;

        // Frozen once: DragOver fires on every mouse move during a drag; share the two brushes instead of
        // allocating a fresh one per event.
        private static readonly Brush Idle = new SolidColorBrush(Color.FromRgb(0xF4, 0xF8, 0xFF));
        private static readonly Brush Hot = new SolidColorBrush(Color.FromRgb(0xDC, 0xEB, 0xFF));

        public DropWindow(MainWindow main)
        {
            InitializeComponent();
            _main = main;
            Idle.Freeze();
            Hot.Freeze();
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // Only FileDrop data counts; any other format gets the None effect, which shows a
            // no-drop cursor, and the idle colour.
            bool ok = e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
            DropZone.Background = ok ? Hot : Idle;
            // Marks the event handled so it stops routing past this window.
            e.Handled = true;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Clears the highlight left by DragOver before the files are processed.
            DropZone.Background = Idle;
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                int n = _main.AddFilesToActiveChain(files);
                // Example: 1 gives "✓ Added 1 file", 3 gives "✓ Added 3 files", and 0 gives the
                // nothing-added message.
                StatusText.Text = n > 0 ? $"✓ Added {n} file{(n == 1 ? "" : "s")}" : "Nothing added (folders are skipped).";
            }
        }

        private void Choose_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Multiselect = true, Title = "Choose files to add" };
            // ShowDialog returns a nullable bool, so only an explicit true, meaning files were
            // chosen, proceeds.
            if (dlg.ShowDialog() == true)
            {
                int n = _main.AddFilesToActiveChain(dlg.FileNames);
                StatusText.Text = n > 0 ? $"✓ Added {n} file{(n == 1 ? "" : "s")}" : "Nothing added.";
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e) => _main.OpenInboxFolder();

        private void Title_Drag(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so the check keeps it from running on
            // other button states.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
