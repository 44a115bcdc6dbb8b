/*
 * Draws a timeline segment's pan/tilt motion as a path, with a green dot at the start and an
 * arrowhead at the end. Segment changes and Loaded/Unloaded go through Attach and Detach, which
 * keep one PropertyChanged handler on the segment in _observed and request a redraw. OnRender
 * samples the animation over 0–1, turns each frame into a point, fits the points into the control
 * and strokes them.
 */
using SoundBoard.App.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace SoundBoard.App.Views.Controls;

public sealed class DmxSegmentMotion : FrameworkElement
{
    public static readonly DependencyProperty SegmentProperty = DependencyProperty.Register(
        nameof(Segment), typeof(DmxTimelineSegment), typeof(DmxSegmentMotion),
        new PropertyMetadata(null, Changed));

    public DmxTimelineSegment? Segment
    {
        get { return (DmxTimelineSegment?)GetValue(SegmentProperty); }
        set { SetValue(SegmentProperty, value); }
    }

    /// <summary>
    /// Segment holding the current handler, kept so the handler can be removed from it after
    /// Segment has moved on.
    /// </summary>
    private DmxTimelineSegment? _observed;

    public DmxSegmentMotion()
    {
        IsHitTestVisible = false;
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((DmxSegmentMotion)sender).Attach();
    }

    private void Detach()
    {
        if (_observed is not null) _observed.PropertyChanged -= Updated;
        _observed = null;
    }

    private void Attach()
    {
        // Detaching first keeps repeated calls from leaving two handlers, or one on a stale
        // segment.
        Detach();
        _observed = Segment;
        if (_observed is not null) _observed.PropertyChanged += Updated;
        InvalidateVisual();
    }

    private void Updated(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(DmxTimelineSegment.MotionLabel)) InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        var segment = Segment;
        // Below 8 by 4 px the 10 px of margins leave no room to draw.
        if (segment is null || !segment.HasMotion || ActualWidth < 8 || ActualHeight < 4) return;
        // Sample the whole timeline including keyframe edges (so step and
        // scene transitions are shown crisply, at exactly the values used).
        var times = Enumerable.Range(0, 65).Select(i => i / 64.0)
            .Concat(segment.Keyframes.SelectMany(k => new[]
            {
                Math.Max(0, k.Position - 1e-7), k.Position, Math.Min(1, k.Position + 1e-7)
            }))
            .Distinct().OrderBy(t => t).ToArray();
        // Reads a function's channels from the frame, which is keyed by offset: one coarse plus
        // one "fine" channel gives 16 bits (coarse 128, fine 0 → 32768 / 65535 ≈ 0.5), coarse
        // alone divides by 255, and none or several yield 0.5.
        double normalized(Dictionary<int, int> frame, string function)
        {
            var coarse = segment.Values.Where(v => v.Function == function).ToArray();
            if (coarse.Length != 1) return 0.5;
            var fine = segment.Values.Where(v => v.Function == function + " fine").ToArray();
            return fine.Length == 1
                ? (frame[coarse[0].Offset] * 256 + frame[fine[0].Offset]) / 65535.0
                : frame[coarse[0].Offset] / 255.0;
        }
        var points = times.Select(t => SoundBoard.App.Services.DmxAnimation.Evaluate(segment, t, false))
            .Select(frame => new Point(normalized(frame, "Pan"), normalized(frame, "Tilt"))).ToArray();
        // Uniform scale into the visible canvas, fitting all of the curve,
        // preserving the curve's own X/Y proportions, centered, 5 px margins.
        double minX = points.Min(p => p.X), spanX = points.Max(p => p.X) - minX;
        double minY = points.Min(p => p.Y), spanY = points.Max(p => p.Y) - minY;
        // Spans are floored at 1e-8 so a flat or single-point curve does not divide by zero.
        // Example: 110 by 50 px, spanX 0.5, spanY 0.25 give min(100 / 0.5, 40 / 0.25) = 160.
        double scale = Math.Min((ActualWidth - 10) / Math.Max(spanX, 1e-8), (ActualHeight - 10) / Math.Max(spanY, 1e-8));
        // Leftover space is split evenly, so in that example X starts at (110 − 80) / 2 = 15; Y is
        // not inverted.
        Point place(Point p) => new((ActualWidth - spanX * scale) / 2 + (p.X - minX) * scale,
            (ActualHeight - spanY * scale) / 2 + (p.Y - minY) * scale);
        var shaped = points.Select(place).ToArray();
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            for (var i = 0; i < shaped.Length; i++)
                if (i == 0) context.BeginFigure(shaped[i], false, false);
                else context.LineTo(shaped[i], isStroked: true, isSmoothJoin: false);
        }
        geometry.Freeze();
        // The wider black stroke beneath the cyan one outlines the curve.
        drawing.DrawGeometry(null, new Pen(Brushes.Black, 3.5), geometry);
        drawing.DrawGeometry(null, new Pen(Brushes.Cyan, 1.7), geometry);
        drawing.DrawEllipse(Brushes.LimeGreen, new Pen(Brushes.Black, 1), shaped[0], 2.5, 2.5);
        // The motion direction marker: an arrowhead pointing where the motion
        // is heading, oriented along the direction of travel on screen.
        var end = shaped[^1];
        // The last point more than 3 px from the end sets the direction, so tiny final steps don't
        // skew it; failing that, the first point is used.
        var lead = shaped.LastOrDefault(p => (end - p).Length > 3, shaped[0]);
        var heading = end - lead;
        if (heading.Length > 0)
        {
            heading.Normalize();
            var perpendicular = new Vector(-heading.Y, heading.X);
            var arrow = new StreamGeometry();
            using (var context = arrow.Open())
            {
                // Tip on the end point, base 6 px back along the heading and 3 px to each side.
                context.BeginFigure(end, isFilled: true, isClosed: true);
                context.LineTo(end - heading * 6 + perpendicular * 3, true, false);
                context.LineTo(end - heading * 6 - perpendicular * 3, true, false);
            }
            drawing.DrawGeometry(Brushes.Orange, new Pen(Brushes.Black, 1), arrow);
        }
    }
}
