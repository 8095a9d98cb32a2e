using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Recall;

public partial class MainWindow
{
    /// <summary>The intro film's cast: the scenes, cameras and widgets MainWindow.15.xaml.cs builds
    /// and FilmRig.Frame (MainWindow.MovieClock.cs) poses every frame.</summary>
    private sealed partial class FilmRig
    {
        internal Grid sceneA = null!, sceneB = null!, sceneC = null!, sceneD = null!, sceneE = null!;
        internal Image logoA = null!;
        internal TextBlock titleA = null!, subA = null!;
        internal FrameworkElement pickerUi = null!;
        internal TranslateTransform pickerFx = null!;
        internal FrameworkElement crumb = null!;
        internal Canvas worldB = null!, worldC = null!, worldD = null!;
        internal FilmCam camB = null!, camC = null!, camD = null!;
        internal FolderPickWindow picker = null!;
        internal (double, string, bool)[] ticks = Array.Empty<(double, string, bool)>();
        internal int tickDone;
        internal bool applied;
        internal Border toast = null!, barFill = null!;
        internal TextBlock toastText = null!, kindsHead = null!;
        internal ItemsControl laneC1 = null!, laneC2 = null!, laneD = null!;
        internal Border capsule = null!;
        internal TextBlock typed = null!, placeholder = null!;
        internal (double, double, string)[] captions = Array.Empty<(double, double, string)>();
        internal Border caption = null!;
        internal TextBlock capText = null!;
        internal Image cursor = null!;
        internal ImageSource? cursorUp, cursorDown;
        internal Ellipse ripple = null!;
        internal List<CursorKey> keys = new();
        internal StringBuilder errTail = new();

        /// <summary>Fades in over <paramref name="fade"/> from <paramref name="a"/> and out over
        /// the same span ending at <paramref name="b"/>.</summary>
        private static double Window(double t, double a, double b, double fade)
            => Sm(Sg(t, a, a + fade)) * (1 - Sm(Sg(t, b - fade, b)));

        /// <summary>The folder's tick box in the film's picker, once its tree row exists.</summary>
        internal CheckBox? FolderBox(string dir)
            => picker.FilmItem(dir) is TreeViewItem item ? FindDown<CheckBox>(item) : null;
    }

    /// <summary>The reminder box's "capture a box" step (MainWindow.Capture.2.cs): the reminder
    /// text window, its note box, hint line, cancel button and picture preview.</summary>
    private sealed partial class ReminderCapture
    {
        internal MainWindow owner = null!;
        internal Window win = null!;
        internal TextBox box = null!;
        internal TextBlock hint = null!;
        internal FrameworkElement cancelBtn = null!;
        internal FrameworkElement shotFrame = null!;
        internal Image shotPreview = null!;
        internal bool boxCaptured;
    }

    // ── easing used by the films (MovieClock, Help lesson, intro): segment, smoothstep, lerp ──
    /// <summary>Where t sits between a and b, clamped to 0..1.</summary>
    private static double Sg(double t, double a, double b) => b <= a ? (t >= b ? 1 : 0) : Math.Clamp((t - a) / (b - a), 0, 1);
    /// <summary>Smoothstep: eases 0..1 in and out.</summary>
    private static double Sm(double x) => x * x * (3 - 2 * x);
    /// <summary>Linear blend from a to b by x.</summary>
    private static double Lp(double a, double b, double x) => a + (b - a) * x;

    /// <summary>Fades a lane's tiles in one after another: the first starts at <paramref name="at"/>,
    /// each next one <paramref name="step"/> seconds later, each rising 24 px as it fades in.</summary>
    private static void FilmStagger(ItemsControl lane, double t, double at, double step)
    {
        for (int i = 0; i < lane.Items.Count; i++)
        {
            if (lane.ItemContainerGenerator.ContainerFromIndex(i) is not UIElement el) continue;
            double k = Sm(Sg(t, at + i * step, at + i * step + 0.5));
            el.Opacity = k;
            el.RenderTransform = new TranslateTransform(0, Lp(24, 0, k));
        }
    }
}
