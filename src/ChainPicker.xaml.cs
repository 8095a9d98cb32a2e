/*
 * Shows one button per target chain, labelled with its name and tagged with its id. Clicking a
 * button stores that id in SelectedId and closes the window, while Cancel closes it without
 * setting an id.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Recall;

/// <summary>Picks which existing chain a new portal to the source is placed inside.</summary>
public partial class ChainPicker : Window
{
	/// <summary>
	/// Holds the id of the clicked chain button; it stays 0 if the window is closed any other way.
	/// </summary>
	public long SelectedId { get; private set; }
	readonly bool _modeless;

	public ChainPicker(string sourceName, IReadOnlyList<(long Id, string Name)> targets)
		: this(targets, $"Put a portal to \"{sourceName}\" inside which chain?") { }

	ChainPicker(IReadOnlyList<(long Id, string Name)> targets, string header)
	{
		InitializeComponent();
		SubHeader.Text = header;
		// Buttons appear in the order given; an empty list adds none.
		foreach (var (id, name) in targets)
		{
			var b = new Button
			{
				Content = name,
				Tag = id,
				Cursor = Cursors.Hand,
				HorizontalContentAlignment = HorizontalAlignment.Left,
				Padding = new Thickness(14, 10, 14, 10),
				Margin = new Thickness(0, 0, 0, 8),
				FontSize = 13.5,
				Background = Brush("#F4F6FA"),
				Foreground = Brush("#1F2733"),
				BorderBrush = Brush("#E3E8EF"),
				BorderThickness = new Thickness(1),
			};
			b.Click += (s, _) =>
			{
				// Tag was set to the boxed long id above, so unboxing to long matches its type.
				SelectedId = (long)((Button)s).Tag;
				// DialogResult can only be set on a window shown as a dialog.
				if (!_modeless) DialogResult = true;
				Close();
			};
			List.Children.Add(b);
		}
	}

	private void Cancel_Click(object sender, RoutedEventArgs e)
	{
		if (!_modeless) DialogResult = false;
		Close();
	}

	/// <summary>
	/// Parses a "#RRGGBB" string with BrushConverter; each call builds a new brush.
	/// </summary>
	private static SolidColorBrush Brush(string hex)
		=> (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
