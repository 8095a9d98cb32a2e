using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Recall;

/// <summary>Shelf drag: a shelf son lifts like a prop and slides to a new slot; the others
/// glide to make room.</summary>
public partial class MainWindow
{
    private sealed class ShelfDrag
    {
        public required WrapPanel Shelf;       // the strip being reordered
        public FrameworkElement? Pressed;      // where the mouse went down
        public FrameworkElement? Card;         // the card actually lifting
        public Point PressAt, Grab;            // press point; grab offset inside the card
        public Transform? Own;
        /// <summary>
        /// Each gliding sibling's own transform and the flip laid over it, so the own one can be put back after the drop.
        /// </summary>
        public readonly Dictionary<FrameworkElement, (Transform? Own, TranslateTransform Flip)> Flips = new();

        /// <summary>That shelf's setting key.</summary>
        public required string Setting;
        public TranslateTransform? Follow;
        /// <summary>
        /// Starting index, used to tell whether the drop changed the order.
        /// </summary>
        public int From;                       // slot the son was pressed from
    }
}
