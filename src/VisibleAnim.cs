using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Recall;

/// <summary>
/// A storyboard that starts when its element becomes visible and stops when it hides.
/// </summary>
public static class VisibleAnim
{
    public static readonly DependencyProperty StoryboardProperty =
        DependencyProperty.RegisterAttached("Storyboard", typeof(Storyboard), typeof(VisibleAnim),
            new PropertyMetadata(null, OnStoryboardChanged));

    public static void SetStoryboard(DependencyObject d, Storyboard? value) => d.SetValue(StoryboardProperty, value);
    public static Storyboard? GetStoryboard(DependencyObject d) => (Storyboard?)d.GetValue(StoryboardProperty);

    static void OnStoryboardChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only FrameworkElement raises IsVisibleChanged; any other target is ignored.
        if (d is not FrameworkElement fe) return;
        // Removing before adding keeps a single handler when the storyboard is set more than once.
        fe.IsVisibleChanged -= Sync;
        fe.IsVisibleChanged += Sync;
        // IsVisibleChanged won't fire for an element that is already visible, so start it here.
        if (fe.IsVisible) Start(fe);
    }

    // IsVisibleChanged also fires when an ANCESTOR hides — so the animation stops with
    // the element it lives on.
    static void Sync(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is FrameworkElement fe) { if (fe.IsVisible) Start(fe); else Halt(fe); }
    }

    static void Start(FrameworkElement fe)
    {
        var sb = GetStoryboard(fe);
        if (sb == null) return;
        try
        {
            // A frozen RenderTransform can't be animated; work on a clone.
            if (fe.RenderTransform is { IsFrozen: true } rt && rt != Transform.Identity)
                fe.RenderTransform = rt.Clone();
            // The second argument makes the storyboard controllable, which lets Halt stop it on
            // the same element later.
            sb.Begin(fe, true);
        }
        catch (Exception ex) { Log.Write("VisibleAnim start: " + ex.Message); }
    }

    static void Halt(FrameworkElement fe)
    {
        var sb = GetStoryboard(fe);
        if (sb == null) return;
        try { sb.Stop(fe); }
        catch (Exception ex) { Log.Write("VisibleAnim stop: " + ex.Message); }
    }
}
