/*
 * Holds the Help lesson's clip description, the cursor key record and a camera that pans and zooms
 * a world element into a 1920 by 1080 frame.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Media;
using System.Security.Authentication;

namespace Recall;

/// <summary>The Help lesson: its clips, the film camera and the cursor's keys.</summary>
public partial class MainWindow
{
    private sealed record HelpClip(string File, string Title, string Blurb, double Secs);

    private sealed class FilmCam
    {
        public readonly ScaleTransform S = new();
        public readonly TranslateTransform T = new();

        public FilmCam(FrameworkElement world)
        {
            // Scale comes before translate in the group, the same order ToScreen uses, so its
            // result matches what is rendered.
            world.RenderTransform = new TransformGroup { Children = { S, T } };
        }

        public void Look(Point centre, double scale)
        {
            S.ScaleX = S.ScaleY = scale;
            // Puts the scaled centre at frame centre (960, 540); with centre (100, 50) and scale
            // 2, T becomes (760, 440), and ToScreen maps (100, 50) back to (960, 540).
            T.X = 960 - centre.X * scale;
            T.Y = 540 - centre.Y * scale;
        }

        public Point ToScreen(Point w) => new(w.X * S.ScaleX + T.X, w.Y * S.ScaleY + T.Y);
    }

    private sealed record CursorKey(double T, Func<Point> At, bool Press = false);
}
