using System.Windows.Controls;

namespace Recall;

public partial class ChainPicker
{
	/// <summary>
	/// Modeless form: every chain a block can be filed into (newest first), under the given
	/// header; a click hands the chain's id and title to <paramref name="picked"/> and closes.
	/// </summary>
	public ChainPicker(Store store, string header, nint owner, Action<long, string> picked)
		: this(store.GetFileableChains().Select(c => (c.Id, c.Title)).ToList(), header)
	{
		_modeless = true;
		if (owner != 0) new System.Windows.Interop.WindowInteropHelper(this).Owner = owner;
		Closed += (_, _) =>
		{
			if (SelectedId == 0) return;
			var title = List.Children.OfType<Button>().FirstOrDefault(b => (long)b.Tag == SelectedId)?.Content as string ?? "";
			picked(SelectedId, title);
		};
	}
}
