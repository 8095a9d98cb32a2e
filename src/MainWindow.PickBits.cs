using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Recall;

// The chain picker's tickets (MainWindow.ChainUi.cs builds the shelves, this lays each one out).
public partial class MainWindow
{
    /// <summary>One shelf of the picker: its heading, then a ticket per chain.</summary>
    private void AddPickColumn(string icon, string name, List<PickRow> rows, int index)
    {
        var col = new StackPanel { Width = 230, Margin = new Thickness(index == 0 ? 0 : 14, 0, 0, 0) };
        col.Children.Add(new TextBlock
        {
            Text = $"{icon}  {name.ToUpperInvariant()}", FontSize = 10.5, FontWeight = FontWeights.Black,
            Foreground = Ui.Brush("#7D8BA6"), Margin = new Thickness(2, 0, 0, 6)
        });
        foreach (var r in rows)
        {
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = r.Name, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#1C2230"), TextTrimming = TextTrimming.CharacterEllipsis });
            int n = _pickCounts.TryGetValue(r.Chain.Id, out var k) ? k : 0;
            var sub = n == 1 ? "1 block" : $"{n} blocks";
            if (_pickNewest.TryGetValue(r.Chain.Id, out var newest) && newest > DateTime.MinValue) sub += " · " + Ago(newest.ToLocalTime());
            text.Children.Add(new TextBlock { Text = sub, FontSize = 11, Foreground = Ui.Brush("#8A93A8") });
            var bar = new Border { Width = 4, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 8, 0), Background = ChainAccentFor(r.Chain.Id) };
            var dock = new DockPanel();
            DockPanel.SetDock(bar, Dock.Left);
            dock.Children.Add(bar);
            dock.Children.Add(text);
            var card = new Border
            {
                Tag = r, Child = dock, Padding = new Thickness(6, 6, 8, 6), Margin = new Thickness(0, 0, 0, 5), CornerRadius = new CornerRadius(9),
                Background = Brushes.White, BorderBrush = Ui.Brush("#DDE2EC"), BorderThickness = new Thickness(1.2), Cursor = Cursors.Hand,
                ToolTip = _pickToStage ? "Open it on the 2nd" : "Open it on the 1st"
            };
            card.MouseEnter += (_, _) => SetPickIndex(_pickCards.IndexOf(card), false);
            card.MouseLeftButtonUp += (_, e) => { e.Handled = true; PickInto(r, card); };
            _pickCards.Add(card);
            col.Children.Add(card);
        }
        ChainPickHost.Children.Add(col);
    }

    /// <summary>Rings the ticket at <paramref name="i"/> (the one Enter opens), optionally scrolling to it.</summary>
    private void SetPickIndex(int i, bool scroll)
    {
        if (_pickCards.Count == 0) { _pickIndex = -1; return; }
        i = Math.Clamp(i, 0, _pickCards.Count - 1);
        if (_pickIndex >= 0 && _pickIndex < _pickCards.Count)
            _pickCards[_pickIndex].BorderBrush = Ui.Brush("#DDE2EC");
        _pickIndex = i;
        _pickCards[i].BorderBrush = Ui.Brush("#E1662B");
        if (scroll) _pickCards[i].BringIntoView();
    }

    /// <summary>A ticket picked for the 1st: that chain becomes the active one.</summary>
    private void PickChain(PickRow r, Border card)
    {
        CloseGallery();
        ActivateChainById(r.Chain.Id);
        Log.Write($"[pick] → 1st: chain {r.Chain.Id} \"{r.Name}\"");
    }

    /// <summary>A ticket picked for the 2nd: the chain opens on the stage.</summary>
    private void OpenChainOnStageFromPick(PickRow r)
    {
        CloseGallery();
        OpenSecondChain(r.Chain.Id);
        Log.Write($"[pick] → 2nd: chain {r.Chain.Id} \"{r.Name}\"");
    }
}
