/*
 * Renders a waveform's peak array as a horizontal centre line plus one vertical stroke per column,
 * stretched to the width the audio covers at the current zoom. Changing Waveform or
 * PixelsPerSecond forces a redraw, because both are registered with AffectsRender. A missing or
 * empty peak array draws nothing.
 */
using System.Windows;
using System.Windows.Media;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views.Controls;

// Draws a mono peak envelope onto the timeline, one vertical line per pixel column.
public sealed class DmxWaveformView : FrameworkElement
{
    public static readonly DependencyProperty WaveformProperty =
        DependencyProperty.Register(nameof(Waveform), typeof(DmxWaveform), typeof(DmxWaveformView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PixelsPerSecondProperty =
        DependencyProperty.Register(nameof(PixelsPerSecond), typeof(double), typeof(DmxWaveformView),
            new FrameworkPropertyMetadata(40d, FrameworkPropertyMetadataOptions.AffectsRender));

    public DmxWaveform Waveform { get => (DmxWaveform)GetValue(WaveformProperty); set => SetValue(WaveformProperty, value); }
    public double PixelsPerSecond { get => (double)GetValue(PixelsPerSecondProperty); set => SetValue(PixelsPerSecondProperty, value); }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var waveform = Waveform;
        if (waveform?.Peaks is not { Length: > 0 }) return;
        // The drawn width follows the audio duration, not ActualWidth: 1000 peaks at 0.01 s each
        // and 40 px/s give 400 px.
        double width = waveform.Peaks.Length * waveform.SecondsPerPeak * PixelsPerSecond;
        if (width <= 0 || ActualHeight <= 0) return;
        double center = ActualHeight / 2.0;
        drawingContext.DrawLine(new System.Windows.Media.Pen(System.Windows.Media.Brushes.LightSteelBlue, 1), new System.Windows.Point(0, center), new System.Windows.Point(width, center));

        // Cap the number of drawn columns so deep zoom does not make the
        // geometry grow with the pixel width.
        int columns = Math.Max(1, (int)Math.Min(20_000, Math.Ceiling(width)));
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
            for (int column = 0; column < columns; column++)
            {
                // Each column takes a proportional slice of peaks. With 1000 peaks over 400
                // columns, column 0 covers peaks 0–1 and column 1 covers peaks 2–4. The long cast
                // keeps column × Length from overflowing.
                int start = (int)((long)column * waveform.Peaks.Length / columns);
                // When columns outnumber peaks, start + 1 keeps every slice at least one peak
                // long, so neighbouring columns repeat the same peak.
                int end = Math.Min(waveform.Peaks.Length, Math.Max(start + 1, (int)((long)(column + 1) * waveform.Peaks.Length / columns)));
                float peak = 0f;
                for (int i = start; i < end; i++) peak = Math.Max(peak, waveform.Peaks[i]);
                // A peak of 1 stops 5 pixels short of the top and bottom edges.
                double amplitude = peak * (center - 5);
                ctx.BeginFigure(new Point(column * width / columns, center - amplitude), false, false);
                ctx.LineTo(new Point(column * width / columns, center + amplitude), true, false);
            }
        geometry.Freeze();
        // Pen thickness equals the column spacing, so capped columns still cover the full width:
        // 50,000 px over 20,000 columns gives 2.5 px strokes.
        drawingContext.DrawGeometry(null, new System.Windows.Media.Pen(System.Windows.Media.Brushes.SteelBlue, Math.Max(1, width / columns)), geometry);
    }
}
