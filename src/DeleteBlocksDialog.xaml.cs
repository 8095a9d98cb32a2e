using System.Windows;

namespace Recall
{
    public partial class DeleteBlocksDialog : Window
    {
        /// <summary>
        /// Stays at its default (Chain, the enum's first member if unassigned) when the window is
        /// closed by the title-bar X, since only the three click handlers set it; callers cannot
        /// tell that apart from a Chain click unless the enum orders Cancel first.
        /// </summary>
        public DeleteScope Result { get; private set; }
        // True only when Memory is chosen, Pro is on, the selection has files on disk and the disk box is ticked.
        public static bool LastAlsoFromDisk { get; private set; }

        private DeleteBlocksDialog() { InitializeComponent(); }

        /// <summary>Returns Chain, Memory or Cancel. machineryCount = factory blocks in the selection (whose Memory option is disabled);
        /// diskFiles = how many of the selection have a file on disk (drives the disk-checkbox hint; only offered under Memory).
        /// "also delete from the hard drive too" is Pro only: free removes from the chain but the file stays on disk (a Recycle-Bin safety net);
        /// Pro removes both and sends the file to the Windows Recycle Bin. Call DeleteBlocksDialog.LastAlsoFromDisk after Ask returns Memory.</summary>
        public static DeleteScope Ask(Window owner, int count, string chainName, bool canRemoveFromChain, int machineryCount = 0, int diskFiles = 0, bool pro = false)
        {
            // Reset before anything else so a value left from an earlier call never leaks into
            // this one, even if this dialog ends in Chain or Cancel.
            LastAlsoFromDisk = false;
            var dlg = new DeleteBlocksDialog { Owner = owner };
            var what = count == 1 ? "this block" : $"these {count} blocks";
            dlg.TitleText.Text = count == 1 ? "Delete this block?" : $"Delete {count} blocks?";
            dlg.MessageText.Text = $"What should happen to {what}?";
            dlg.ChainBtnTitle.Text = $"Remove from \"{chainName}\" only";

            if (!canRemoveFromChain)
                dlg.ChainBtn.Visibility = Visibility.Collapsed;

            // Uses >= rather than == so an overstated factory count still hides the Memory option
            // instead of offering it.
            if (machineryCount >= count)
            {
                // Every selected block is a factory block — it can only leave the chain.
                dlg.MemoryBtn.Visibility = Visibility.Collapsed;
                dlg.TitleText.Text = count == 1 ? "Remove this factory block?" : $"Remove {count} factory blocks?";
                dlg.MessageText.Text = "Factory blocks always stay in your memory — they can only be removed from the chain.";
            }
            else if (machineryCount > 0)
            {
                // Selection mixes factory blocks and ordinary blocks (memory is offered) — say which part stays.
                dlg.MessageText.Text += $" ({machineryCount} of these are factory blocks — those only ever leave the chain, never your memory.)";
            }

            // The disk checkbox is only meaningful for the memory deletion.
            if (dlg.MemoryBtn.Visibility != Visibility.Visible)
            {
                // Hiding Memory also hides the disk row, so the box can only ever be ticked
                // together with a Memory choice.
                dlg.DiskRow.Visibility = Visibility.Collapsed;
            }
            else if (diskFiles <= 0)
            {
                // No selected block has a file on disk (e.g. text pastes) — keep the box visible but greyed and say so.
                dlg.DiskSub.Text = "None of these blocks has a file on your hard drive — nothing extra to remove.";
                // Disabled here for both tiers because there is nothing to send to the Recycle
                // Bin; only the tooltip depends on the tier.
                dlg.DiskCheck.IsEnabled = false;
                dlg.DiskRow.Opacity = 0.55;
                if (!pro) dlg.DiskRow.ToolTip = "Comes with ZalveMex Pro";
            }
            else
            {
                dlg.DiskSub.Text = $"{diskFiles} file{(diskFiles == 1 ? "" : "s")} on your hard drive go to the Windows Recycle Bin too " +
                                   "(with \"Delete permanently from ZalveMex memory\").";
                if (!pro)
                {
                    // Free tier sees the file count but cannot tick the box; the final check also
                    // re-tests pro, so ticking it some other way changes nothing.
                    dlg.DiskCheck.IsEnabled = false;
                    dlg.DiskRow.Opacity = 0.55;
                    dlg.DiskRow.ToolTip = "Comes with ZalveMex Pro";
                }
            }

            // Blocks until one of the click handlers or Cancel/Escape closes the window.
            dlg.ShowDialog();
            // Disk removal is Pro: free deletes from ZalveMex + chain only (the file stays on disk as a safety net).
            LastAlsoFromDisk = dlg.Result == DeleteScope.Memory && pro && diskFiles > 0 && (dlg.DiskCheck.IsChecked ?? false);
            // Read LastAlsoFromDisk right after this returns; the next Ask call clears it.
            return dlg.Result;
        }

        private void Chain_Click(object sender, RoutedEventArgs e) { Result = DeleteScope.Chain; Close(); }
        private void Memory_Click(object sender, RoutedEventArgs e) { Result = DeleteScope.Memory; Close(); }
        private void Cancel_Click(object sender, RoutedEventArgs e) { Result = DeleteScope.Cancel; Close(); }
    }
}
