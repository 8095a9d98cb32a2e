using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace Recall;

// The captured variables of the lifted local functions in MainWindow.60.xaml.cs, one struct per
// enclosing method (the name the compiler gave it), and the shot guard PanelOutOfShots returns.
public partial class MainWindow
{
    private struct aoa { public HashSet<long> keptBlocks; }                       // AiTrim
    private struct bah { public string dir; public string stamp; }                // dev:panelshot
    private struct afr { public HashSet<long> seen; public List<PickRow> rows; }   // the chain picker's rows
    private struct awp { public double cx; public double cy; }                    // the cursor, in screen px
    private struct wr { public JsonElement m; }                                   // one JSON message
    private struct yd { public List<FrameworkElement> kids; }                     // the render probe's drill
    private struct yl { public Dictionary<string, int> perHost; public List<(WebHit h, string why)> picks; public int max; } // scout picks
    private struct aaq { public StageDraft d; public HashSet<long> seen; public List<long> shown; }   // the draft walk
    private struct abk { public HashSet<long> seen; public List<(long, string, string)> rows; }       // chain rows
    private struct acm { public string shots; }                                   // WearCover
    private struct afb { public Dictionary<long, Point> pos; public Visual host; }                 // tile positions before a move
    private struct afc { public Dictionary<long, Point> oldPos; public FrameworkElement host; }     // ...animated to the new ones

    /// <summary>The render probe's children: the visible elements under <paramref name="d"/>.</summary>
    private static void CollectKids(DependencyObject d, int depth, List<FrameworkElement> kids)
    {
        var a = new yd { kids = kids };
        CollectVisibleKids(d, depth, ref a);
    }

    /// <summary>Undoes PanelOutOfShots' capture exclusions when the shot is taken.</summary>
    public sealed class ShotGuard(List<nint> excluded) : IDisposable
    {
        public bool Any => excluded.Count > 0;

        public void Dispose()
        {
            foreach (var w in excluded)
                try { Interop.IncludeInCapture(w); } catch { }
            excluded.Clear();
        }
    }
}
