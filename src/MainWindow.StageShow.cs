using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Recall;

// The stage show's moving parts (StageShow in MainWindow.xaml.Stage.cs, the name plate in
// MainWindow_patched.cs): the twin tiles, the comet from the rail to the stage, the arrow hop
// between chains, the replay link, the spine wash and the last tile's beckon.
public partial class MainWindow
{
    /// <summary>Where a block shown on the stage comes from: its destination chain, whether it already
    /// lives there, and the chains the stage showed lately (newest first).</summary>
    private sealed record CrossHop(long To, bool SameChain, List<long> Recent);

    /// <summary>The trail of viewed cards the show's twin waits on.</summary>
    private StackPanel TrailStrip => ViewedStrip;

    /// <summary>The stage's focus: brings the block's tile on the stage into view; true when it is there.</summary>
    private Func<long, bool, bool, bool>? FocusAsk => FocusStageTile;

    private bool FocusStageTile(long blockId, bool animate, bool comet)
    {
        _secondFocusId = blockId;
        if (BlockTileByBlockId(blockId) is not FrameworkElement tile) return false;
        tile.BringIntoView();
        return true;
    }

    private FrameworkElement? BlockTileByBlockId(long blockId) => FindStageTile(blockId);

    private CrossHop? CrossChainInfo(long chainId, BlockVM vm)
    {
        if (vm.HomeChainId == 0) return null;
        var recent = new List<long>();
        for (int i = Math.Min(_stagePos, _stageTrail.Count - 1); i >= 0 && recent.Count < 4; i--)
            if (!_stageTrail[i].IsPlaylist && !recent.Contains(_stageTrail[i].ChainId)) recent.Add(_stageTrail[i].ChainId);
        return new CrossHop(chainId, vm.HomeChainId == chainId, recent);
    }

    /// <summary>The arrow only hops in when the destination was on the stage among the last
    /// <paramref name="recent"/> chains; otherwise the move is a big hop.</summary>
    private static bool ArrowHopsIn(CrossHop st, int recent) => st.Recent.Take(recent).Contains(st.To);

    /// <summary>A comet rides from the rail unless the block already lives in the chain it is shown in.</summary>
    private static bool BigRideAt(CrossHop? st, long blockId) => st == null || !st.SameChain;

    /// <summary>The chains a hop passes, in the order named (the missing ones left out).</summary>
    private static List<Chain> OrderedChapter(FrameworkElement srcTile, long blockId, List<Chain> chains) =>
        chains.Where(c => c != null).ToList();

    /// <summary>A big hop to another chain: the handoff arrow reaches from the tile down to the stage.</summary>
    private void LaunchArrowHop(CrossHop st, FrameworkElement srcTile, List<Chain> chapter, int gen)
    {
        var accent = (ChainAccentFor(st.To) as SolidColorBrush)?.Color ?? Color.FromRgb(0x5A, 0x9B, 0xE8);
        new StageHandoff { owner = this, srcTile = srcTile, accentColor = accent, chainId = st.To, gen = gen }.DrawHandoffArrow();
        Log.Write($"[comet] arrow hop → chain {st.To} ({string.Join(" › ", chapter.Select(c => c.Title))})");
    }

    /// <summary>The block's tile on the rail and its twin on the stage wear the chain's colour;
    /// after <paramref name="settle"/> ms a snapshot of the tile flies to the twin.</summary>
    private void LaunchTwinComet(FrameworkElement srcTile, BlockVM vm, long chainId, int settle)
    {
        int gen = _showGen;
        var brush = ChainAccentFor(chainId);
        if (_twinSrc != null && !ReferenceEquals(_twinSrc, vm)) _twinSrc.IsStageTwin = false;
        vm.TwinBrush = brush;
        vm.IsStageTwin = true;
        _twinSrc = vm;
        _secondFocusId = vm.Source.Id;
        After(settle, gen, () =>
        {
            FreezeTwinTile();
            if (srcTile == null || !srcTile.IsVisible || BlockTileByBlockId(vm.Source.Id) is not FrameworkElement dst) return;
            dst.BringIntoView();
            UpdateLayout();
            var color = (brush as SolidColorBrush)?.Color ?? Color.FromRgb(0x5A, 0x9B, 0xE8);
            var start = srcTile.TranslatePoint(new Point(srcTile.ActualWidth / 2, srcTile.ActualHeight / 2), FxLayer);
            var end = dst.TranslatePoint(new Point(dst.ActualWidth / 2, dst.ActualHeight / 2), FxLayer);
            var mid = new Point((start.X + end.X) / 2 + 60, Math.Min(start.Y, end.Y) - 40);
            var fig = new PathFigure { StartPoint = start };
            fig.Segments.Add(new QuadraticBezierSegment(mid, end, true));
            var geo = new PathGeometry(new[] { fig });
            geo.Freeze();
            var dur = TimeSpan.FromMilliseconds(850);
            double cs = Math.Min(72d, srcTile.ActualWidth * 0.7);
            var body = new Border
            {
                Width = cs, Height = cs, CornerRadius = new CornerRadius(cs * 0.2), IsHitTestVisible = false,
                Background = SnapshotBrush(srcTile), BorderBrush = new SolidColorBrush(color), BorderThickness = new Thickness(3),
                RenderTransform = new TranslateTransform(-cs / 2, -cs / 2),
            };
            FxLayer.Children.Add(body);
            body.BeginAnimation(Canvas.LeftProperty, new DoubleAnimationUsingPath { PathGeometry = geo, Source = PathAnimationSource.X, Duration = dur, AccelerationRatio = 0.4, DecelerationRatio = 0.5 });
            body.BeginAnimation(Canvas.TopProperty, new DoubleAnimationUsingPath { PathGeometry = geo, Source = PathAnimationSource.Y, Duration = dur, AccelerationRatio = 0.4, DecelerationRatio = 0.5 });
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(260)) { BeginTime = dur };
            fade.Completed += (_, _) => { FxLayer.Children.Remove(body); Ripple(end, color, dst.ActualWidth); };
            body.BeginAnimation(OpacityProperty, fade);
        });
    }

    /// <summary>The twin on the stage: the tile of the block in focus wears the source's colour.</summary>
    private void FreezeTwinTile()
    {
        if (SecondHost.Content is not ChainVM stage) return;
        var dst = stage.Blocks.FirstOrDefault(b => b.Source.Id == _secondFocusId);
        if (dst == null) return;
        if (_twinDst != null && !ReferenceEquals(_twinDst, dst)) _twinDst.IsStageTwin = false;
        dst.TwinBrush = _twinSrc?.TwinBrush ?? ChainAccentFor(_secondChainId);
        dst.IsStageTwin = true;
        _twinDst = dst;
    }

    /// <summary>The plain link: a line drawn from the tile that ran the show to the tile now current, then faded.</summary>
    private void FireReplayLink(FrameworkElement srcTile, BlockVM vm, FrameworkElement dst)
    {
        var color = (ChainAccentFor(vm.HomeChainId) as SolidColorBrush)?.Color ?? Color.FromRgb(0x5A, 0x9B, 0xE8);
        var a = srcTile.TranslatePoint(new Point(srcTile.ActualWidth / 2, srcTile.ActualHeight / 2), FxLayer);
        var b = dst.TranslatePoint(new Point(dst.ActualWidth / 2, dst.ActualHeight / 2), FxLayer);
        double len = (b - a).Length;
        var line = new Line
        {
            X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, StrokeThickness = 3, IsHitTestVisible = false,
            Stroke = new SolidColorBrush(color), StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeDashArray = new DoubleCollection { len / 3, len / 3 }, StrokeDashOffset = len / 3,
        };
        FxLayer.Children.Add(line);
        line.BeginAnimation(Shape.StrokeDashOffsetProperty, new DoubleAnimation(len / 3, 0, TimeSpan.FromMilliseconds(420)));
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500)) { BeginTime = TimeSpan.FromMilliseconds(700) };
        fade.Completed += (_, _) => FxLayer.Children.Remove(line);
        line.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>The chain's spine (its tiles' chain rules on the stage) washes with its colour once.</summary>
    private void SetChainPulses(ChainVM vm, bool on, bool spine)
    {
        var mine = new HashSet<BlockVM>(vm.Blocks, ReferenceEqualityComparer.Instance);
        var color = (ChainAccentFor(vm.ChainId) as SolidColorBrush)?.Color ?? Color.FromRgb(0xE1, 0x66, 0x2B);
        foreach (var rule in FindAllByName(SecondHost, "chainRule"))
        {
            if (rule.DataContext is not BlockVM b || !mine.Contains(b)) continue;
            if (!on) { rule.Effect = null; continue; }
            var glow = new DropShadowEffect { Color = color, BlurRadius = 14, ShadowDepth = 0, Opacity = 0 };
            var old = rule.Effect;
            rule.Effect = glow;
            var wash = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(600)) { AutoReverse = true };
            wash.Completed += (_, _) => { if (ReferenceEquals(rule.Effect, glow)) rule.Effect = old; };
            glow.BeginAnimation(DropShadowEffect.OpacityProperty, wash);
        }
    }

    /// <summary>On arrival the stage's last tile beckons: a ripple in the chain's colour.</summary>
    private void TryBootBeckon(long chainId)
    {
        if (_secondChainId != chainId || SecondHost.Content is not ChainVM stage) return;
        var last = stage.Blocks.LastOrDefault(b => !b.IsSeparator);
        if (last == null || BlockTileByBlockId(last.Source.Id) is not FrameworkElement tile || !tile.IsVisible) return;
        var color = (ChainAccentFor(chainId) as SolidColorBrush)?.Color ?? Color.FromRgb(0x5A, 0x9B, 0xE8);
        Ripple(tile.TranslatePoint(new Point(tile.ActualWidth / 2, tile.ActualHeight / 2), FxLayer), color, tile.ActualWidth);
    }

    /// <summary>A nudge's invite card goes when a new show begins.</summary>
    private void RemoveInvite()
    {
        if (_invite is not FrameworkElement inv) return;
        if (inv is Window w) w.Close();
        else (inv.Parent as Panel)?.Children.Remove(inv);
        _invite = null;
    }

    /// <summary>The name plate's small line over the chain name, letter-spaced like its label.</summary>
    private static string EyebrowText(string s) => Spaced(s);

    /// <summary>The kept arrow has outlived its three minutes.</summary>
    private void ExpireShowArrow(DispatcherTimer linger, FrameworkElement arrow)
    {
        linger.Stop();
        if (ReferenceEquals(_showArrow, arrow)) RetireShowArrow("three minutes passed");
        else FxLayer.Children.Remove(arrow);
    }
}
