/*
 * Fills the whole control with a strobe brush that the segment builds for the current width. It
 * redraws when the segment changes, when the segment reports a StrobeBrush change, or when the
 * size changes. Attach and Detach keep one PropertyChanged handler on the segment in _observed,
 * and Unloaded removes it.
 */
using SoundBoard.App.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace SoundBoard.App.Views.Controls;

public sealed class DmxSegmentStrobe : FrameworkElement
{
    public static readonly DependencyProperty SegmentProperty = DependencyProperty.Register(
        nameof(Segment), typeof(DmxTimelineSegment), typeof(DmxSegmentStrobe),
        new PropertyMetadata(null, Changed));

    public DmxTimelineSegment? Segment
    {
        get => (DmxTimelineSegment?)GetValue(SegmentProperty);
        set => SetValue(SegmentProperty, value);
    }

    private DmxTimelineSegment? _observed;

    public DmxSegmentStrobe()
    {
        IsHitTestVisible = false;
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        // The brush is built from ActualWidth, so a resize needs a fresh one.
        SizeChanged += (_, _) => InvalidateVisual();
    }

    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        ((DmxSegmentStrobe)sender).Attach();
    }

    private void Attach()
    {
        // Dropping the old handler first prevents duplicate or stale subscriptions when Segment
        // changes or Loaded fires again.
        Detach();
        _observed = Segment;
        if (_observed is not null) _observed.PropertyChanged += Updated;
        InvalidateVisual();
    }

    private void Detach()
    {
        if (_observed is not null) _observed.PropertyChanged -= Updated;
        _observed = null;
    }

    private void Updated(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DmxTimelineSegment.StrobeBrush)) InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        // Skips rendering with no segment or before layout gives a nonzero size.
        if (Segment is null || ActualWidth <= 0 || ActualHeight <= 0) return;
        drawing.DrawRectangle(Segment.CreateStrobeBrush(ActualWidth), null,
            new Rect(0, 0, ActualWidth, ActualHeight));
    }
}
