using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Recall;

// The block card (BlockTemplate: a tile whose Tag is its BlockVM) is shared by every rail, the
// stage and the trail. Its handlers are wired once here, on the window's root, for every card
// beneath it: press, drag, click, hover, and the right-click menu.
public partial class MainWindow
{
    private FrameworkElement? _hoveredCard;

    /// <summary>The card an event came from: the nearest element up the tree whose Tag is a block.</summary>
    private static FrameworkElement? CardOf(object? source)
    {
        for (var d = source as DependencyObject; d != null; d = SafeParent(d))
            if (d is FrameworkElement { Tag: BlockVM } fe) return fe;
        return null;
    }

    private void WireBlockCards()
    {
        RootGrid.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (CardOf(e.OriginalSource) is { } card) Block_DragStart(card, e);
        }));
        RootGrid.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (CardOf(e.OriginalSource) is { } card) Block_Click(card, e);
        }));
        RootGrid.AddHandler(MouseMoveEvent, new MouseEventHandler((_, e) =>
        {
            var card = CardOf(e.OriginalSource);
            if (!ReferenceEquals(card, _hoveredCard))
            {
                if (_hoveredCard != null) Block_Unhover(_hoveredCard, e);
                _hoveredCard = card;
                if (card != null) Block_Hover(card, e);
            }
            if (card != null) Block_DragMove(card, e);
        }));
        RootGrid.MouseLeave += (_, e) =>
        {
            if (_hoveredCard != null) { Block_Unhover(_hoveredCard, e); _hoveredCard = null; }
        };
        RootGrid.AddHandler(ContextMenuOpeningEvent, new ContextMenuEventHandler((_, e) =>
        {
            if (CardOf(e.OriginalSource) is not { Tag: BlockVM vm } card || vm.Source.Id <= 0) return;
            e.Handled = true;
            var menu = BlockMenu(vm);
            menu.PlacementTarget = card;
            menu.IsOpen = true;
        }));
    }

    /// <summary>The card's right-click menu; the kinds that have their own work get their own items.</summary>
    private ContextMenu BlockMenu(BlockVM vm)
    {
        var menu = new ContextMenu { DataContext = vm };
        void Add(string text, RoutedEventHandler click)
        {
            var item = new MenuItem { Header = text, DataContext = vm };
            item.Click += click;
            menu.Items.Add(item);
        }
        Add("Open", Ctx_Open);
        if (vm.IsDoc) Add("Edit", Ctx_Edit);
        Add("Rename…", Ctx_Rename);
        Add("Details", Ctx_Details);
        if (!string.IsNullOrEmpty(vm.Source.ScreenshotPath)) Add("Copy image", Ctx_CopyImage);
        Add("Keywords…", Ctx_Keywords);
        Add("Remind me…", Ctx_Remind);
        Add("Related", Ctx_Related);
        Add("Research this", Ctx_Research);
        if (vm.IsProducer) Add("Produce", Ctx_Produce);
        if (vm.IsAssembler) Add("Assemble", Ctx_Assemble);
        if (vm.IsVoice) Add("Choose voice…", Ctx_ChooseVoice);
        if (vm.IsStyle) Add("Edit style…", Ctx_EditStyle);
        if (vm.IsVideo || vm.IsLive)
        {
            menu.Items.Add(new Separator());
            Add("In video: soundbite", Ctx_ClipSoundbite);
            Add("In video: b-roll", Ctx_ClipBroll);
            Add("In video: reference only", Ctx_ClipReference);
            Add("In video: skip", Ctx_ClipSkip);
        }
        menu.Items.Add(new Separator());
        Add("Delete…", Ctx_Delete);
        return menu;
    }
}
