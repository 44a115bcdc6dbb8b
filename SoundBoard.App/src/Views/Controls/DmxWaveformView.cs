/*
 * A waveform's total width is its peak count × SecondsPerPeak × PixelsPerSecond. That width is
 * split into about one column per pixel, capped at 20000 columns. Only columns overlapping the
 * viewport are built, each as a vertical line whose half-height is the largest peak in that
 * column's slice. The cached geometry is reused until the key of source, zoom, height and visible
 * column range changes.
 */
using System.Windows;
using System.Windows.Media;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views.Controls;

/// <summary>
/// Draws pre-sampled audio peaks as mirrored bars. The built Geometry is cached
/// and reused while the waveform, zoom, height and visible range stay the same.
/// </summary>
public sealed class DmxWaveformView : FrameworkElement
{
    public static readonly DependencyProperty WaveformProperty = DependencyProperty.Register(
        nameof(Waveform), typeof(DmxWaveform), typeof(DmxWaveformView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
            (d, _) => { var view = (DmxWaveformView)d; view._geometry = null; view._geometryKey = default; }));
    public static readonly DependencyProperty PixelsPerSecondProperty = DependencyProperty.Register(
        nameof(PixelsPerSecond), typeof(double), typeof(DmxWaveformView),
        new FrameworkPropertyMetadata(40.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ViewportStartProperty = DependencyProperty.Register(
        nameof(ViewportStart), typeof(double), typeof(DmxWaveformView),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ViewportWidthProperty = DependencyProperty.Register(
        nameof(ViewportWidth), typeof(double), typeof(DmxWaveformView),
        new FrameworkPropertyMetadata(double.PositiveInfinity, FrameworkPropertyMetadataOptions.AffectsRender));

    public DmxWaveform? Waveform { get => (DmxWaveform?)GetValue(WaveformProperty); set => SetValue(WaveformProperty, value); }
    public double PixelsPerSecond { get => (double)GetValue(PixelsPerSecondProperty); set => SetValue(PixelsPerSecondProperty, value); }
    public double ViewportStart { get => (double)GetValue(ViewportStartProperty); set => SetValue(ViewportStartProperty, value); }
    public double ViewportWidth { get => (double)GetValue(ViewportWidthProperty); set => SetValue(ViewportWidthProperty, value); }

    (DmxWaveform, double, double, int, int) _geometryKey;
    StreamGeometry? _geometry;

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (Waveform is not { Peaks.Length: > 0 } source) return;
        // For example, 1000 peaks × 0.01 s × 40 px/s give 400 px.
        double width = source.Peaks.Length * source.SecondsPerPeak * PixelsPerSecond;
        if (width <= 0 || ActualHeight <= 0) return;

        double centre = ActualHeight / 2;
        drawingContext.DrawLine(new Pen(Brushes.LightSteelBlue, 1), new Point(0, centre), new Point(width, centre));
        int columns = Math.Max(1, (int)Math.Min(20000, Math.Ceiling(width)));
        double columnWidth = width / columns;
        // Column range covering the viewport: a start of 100 and a width of 200 at 1 px per column
        // give columns 100 to 300.
        int first = (int)Math.Clamp(Math.Floor(ViewportStart / columnWidth), 0, columns);
        int last = (int)Math.Clamp(Math.Ceiling(Math.Min(width, ViewportStart + ViewportWidth) / columnWidth), 0, columns);
        if (last <= first) return;

        var key = (source, PixelsPerSecond, ActualHeight, first, last);
        if (_geometry == null || _geometryKey != key)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
                for (int column = first; column < last; column++)
                {
                    // Each column takes its proportional slice of peaks, always at least one. With
                    // 1000 peaks over 400 columns, column 0 covers peaks 0-1 and column 1 covers
                    // peaks 2-4. The product uses long so it cannot overflow int.
                    int sourceFirst = (int)((long)column * source.Peaks.Length / columns);
                    int sourceLast = Math.Min(source.Peaks.Length, Math.Max(sourceFirst + 1, (int)((long)(column + 1) * source.Peaks.Length / columns)));
                    float peak = 0;
                    for (int sample = sourceFirst; sample < sourceLast; sample++) peak = Math.Max(peak, source.Peaks[sample]);
                    // The 5-px margin keeps a peak of 1 clear of the top and bottom edges.
                    double height = peak * (centre - 5);
                    context.BeginFigure(new Point(column * width / columns, centre - height), false, false);
                    context.LineTo(new Point(column * width / columns, centre + height), true, false);
                }
            // A frozen geometry is immutable, so later renders can redraw the same instance.
            geometry.Freeze(); _geometry = geometry; _geometryKey = key;
        }
        // The pen is as thick as one column, at least 1 px, so neighbouring bars touch.
        drawingContext.DrawGeometry(null, new Pen(Brushes.SteelBlue, Math.Max(1, width / columns)), _geometry);
    }
}
