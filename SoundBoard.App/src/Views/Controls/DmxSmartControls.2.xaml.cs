/*
 * Edits the DMX values of one fixture mode through color-wheel swatch buttons and a pan/tilt pad,
 * and draws keyframed motion paths on the same pad. Setting Mode or Values, or loading the
 * control, rebuilds the swatches and subscribes to PropertyChanged on each value, and every
 * reported change then runs Refresh. Refresh re-highlights the matching swatch and moves the pad
 * dot. Dragging on the pad writes pan and tilt through WriteAxis, and Refresh reads them back
 * through ReadAxis; both resolve channels by function name through Axis. SetMotionPath stores a
 * segment that ShowMotionPosition later evaluates to place the playback marker.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views.Controls;

public partial class DmxSmartControls : UserControl
{
    /// <summary>
    /// A change to either property calls Rebuild, so swapping the mode or the value list re-creates
    /// both the swatches and the subscriptions.
    /// </summary>
    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(nameof(Mode), typeof(DmxModeDraft), typeof(DmxSmartControls), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(nameof(Values), typeof(IEnumerable<DmxTimelineValue>), typeof(DmxSmartControls), new PropertyMetadata(null, Changed));
    public DmxModeDraft Mode { get => (DmxModeDraft)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
    public IEnumerable<DmxTimelineValue> Values { get => (IEnumerable<DmxTimelineValue>)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    /// <summary>
    /// Values currently subscribed for PropertyChanged. Detach walks this list to unsubscribe, and
    /// Axis searches it by function.
    /// </summary>
    private readonly List<DmxTimelineValue> _observed = [];
    /// <summary>
    /// Each swatch with the value it writes and its preset number, kept so Refresh can mark the
    /// swatch matching the current value.
    /// </summary>
    private readonly List<(Button Button, DmxTimelineValue Value, int Preset)> _swatches = [];
    /// <summary>
    /// Segment last passed to SetMotionPath. While it is null, ShowMotionPosition hides the marker.
    /// </summary>
    private DmxTimelineSegment? _motionSegment;

    // Shows where the keyframed motion is at the given normalized position.
    public void ShowMotionPosition(double position)
    {
        // The marker needs a segment and exactly one Pan and one Tilt value, because Axis returns
        // null when a function is missing or duplicated.
        if (_motionSegment == null || Axis("Pan") == null || Axis("Tilt") == null)
        {
            MotionPoint.Visibility = Visibility.Collapsed;
            return;
        }
        var point = MotionPosition(_motionSegment, Math.Clamp(position, 0, 1));
        Canvas.SetLeft(MotionPoint, point.X - 5);
        Canvas.SetTop(MotionPoint, point.Y - 5);
        MotionPoint.Visibility = Visibility.Visible;
    }

    private Point MotionPosition(DmxTimelineSegment segment, double time)
    {
        // Evaluate returns channel values indexed by offset, so each axis is read at its own
        // Offset.
        var values = DmxAnimation.Evaluate(segment, time);
        double Read(string function)
        {
            var axis = Axis(function)!;
            var fine = Axis(function + " fine");
            // With a fine channel the two bytes form a 16-bit value: coarse 128 and fine 0 give
            // 32768 / 65535, about 0.5. Without a fine channel, coarse 128 gives 128 / 255.
            return fine == null ? values[axis.Offset] / 255.0 : (values[axis.Offset] * 256.0 + values[fine.Offset]) / 65535.0;
        }
        // Maps 0..1 into the pad with a 6-pixel inset on every side, so on a 100-wide pad x runs
        // from 6 to 94.
        return new Point(6 + Read("Pan") * (Pad.Width - 12), 6 + Read("Tilt") * (Pad.Height - 12));
    }

    // Draws the sampled motion curve, dashed joins where the values jump at a
    // keyframe, keyframe markers and running numbers, so overlapping positions
    // stay identifiable while editing.
    public void SetMotionPath(DmxTimelineSegment? segment)
    {
        _motionSegment = segment;
        MotionLayer.Children.Clear();
        MotionPoint.Visibility = Visibility.Collapsed;
        if (segment == null || Axis("Pan") == null || Axis("Tilt") == null) return;
        // Keyframe times plus both ends, deduplicated and sorted, split the path into intervals.
        // Keyframes at 0.2, 0.5 and 0.5 give the times 0, 0.2, 0.5 and 1.
        var times = segment.Keyframes.Select(k => k.Position).Append(0).Append(1).Distinct().OrderBy(t => t).ToArray();
        void Join(Point from, Point to)
        {
            // Joins shorter than half a pixel are skipped, so only real jumps at a keyframe get a
            // dashed line.
            if ((from - to).Length < 0.5) return;
            MotionLayer.Children.Add(new Line
            {
                X1 = from.X, Y1 = from.Y, X2 = to.X, Y2 = to.Y,
                Stroke = Brushes.Teal, StrokeThickness = 1.5,
                StrokeDashArray = [3, 3]
            });
        }
        // Spreads about 1024 samples over all intervals, with 2 to 40 per interval. With 3
        // intervals, 1024 / 3 = 341 is clamped to 40; with 600 intervals, 1 is raised to 2.
        int samplesPerSegment = Math.Clamp(1024 / Math.Max(1, times.Length - 1), 2, 40);
        for (int segmentIndex = 0; segmentIndex < times.Length - 1; segmentIndex++)
        {
            double start = times[segmentIndex], end = times[segmentIndex + 1];
            var curve = new Polyline { Stroke = Brushes.Teal, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
            for (int i = 0; i <= samplesPerSegment; i++)
                curve.Points.Add(MotionPosition(segment, start + (end - start) * Math.Clamp(i / (double)samplesPerSegment, 1e-7, 0.9999999)));
            MotionLayer.Children.Add(curve);
            Join(MotionPosition(segment, start), curve.Points[0]);
            Join(curve.Points[^1], MotionPosition(segment, end));
        }
        // Every time gets one marker and a 1-based number, including the added 0 and 1, so the
        // ends count in the numbering.
        for (int index = 0; index < times.Length; index++)
        {
            var point = MotionPosition(segment, times[index]);
            var marker = new Ellipse { Width = 8, Height = 8, Fill = Brushes.White, Stroke = Brushes.Teal, StrokeThickness = 2 };
            Canvas.SetLeft(marker, point.X - 4); Canvas.SetTop(marker, point.Y - 4);
            MotionLayer.Children.Add(marker);
            var label = new TextBlock { Text = (index + 1).ToString(), FontSize = 10, Foreground = Brushes.Teal, Background = Brushes.White };
            // Label positions are clamped so that numbers near the pad edge stay inside the pad.
            Canvas.SetLeft(label, Math.Clamp(point.X + 6, 0, Pad.Width - 24));
            Canvas.SetTop(label, Math.Clamp(point.Y - 16, 0, Pad.Height - 14));
            MotionLayer.Children.Add(label);
        }
    }
    public DmxSmartControls()
    {
        InitializeComponent();
        // Loaded re-subscribes and rebuilds after an earlier Unloaded has detached the listeners.
        Loaded += (_, _) => Rebuild();
        // Detach the value listeners so the values do not keep this control
        // alive after it is unloaded.
        Unloaded += (_, _) => Detach();
    }
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((DmxSmartControls)d).Rebuild();
    private void Detach()
    {
        foreach (var value in _observed) value.PropertyChanged -= ValueChanged;
        _observed.Clear();
    }

    private void Rebuild()
    {
        // Colors is a named element from the XAML. Property changes that arrive before it exists
        // are ignored here, and Loaded rebuilds later.
        if (Colors == null) return;
        // Unsubscribes the old values first, so a value dropped from the list no longer triggers
        // Refresh.
        Detach();
        Colors.Children.Clear();
        _swatches.Clear();
        if (Values != null)
            foreach (var value in Values)
            {
                _observed.Add(value);
                value.PropertyChanged += ValueChanged;
            }

        // Only color-wheel channels that have presets get swatches. A channel whose offset and
        // function match no observed value is skipped.
        foreach (var channel in Mode?.Channels.Where(c => c.Function == "Color wheel" && c.ColorPresets.Count > 0) ?? Enumerable.Empty<DmxChannelDraft>())
        {
            var value = _observed.FirstOrDefault(v => v.Offset == channel.Offset && v.Function == channel.Function);
            if (value == null) continue;
            Colors.Children.Add(new TextBlock { Text = channel.Name, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 8) });
            var panel = new WrapPanel();
            Colors.Children.Add(panel);
            foreach (var preset in channel.ColorPresets)
            {
                var button = new Button { Width = 32, Height = 32, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(3), Style = (Style)FindResource("DefaultButton"), ToolTip = $"{preset.Name} ({preset.Value})" };
                DesktopText.SetAutomationName(button, preset.Name);
                button.Content = new Border { Width = 20, Height = 20, Background = (Brush)new BrushConverter().ConvertFromString(preset.Color)!, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3) };
                // Writes the preset number into the value. The highlight then updates through
                // ValueChanged once the value reports the change.
                button.Click += (_, _) => value.Value = preset.Value;
                panel.Children.Add(button);
                _swatches.Add((button, value, preset.Value));
            }
        }
        // The pad appears only when Pan and Tilt each resolve to exactly one value.
        PositionPanel.Visibility = Axis("Pan") != null && Axis("Tilt") != null ? Visibility.Visible : Visibility.Collapsed;
        Refresh();
    }
    /// <summary>
    /// Returns the value only when exactly one observed value has this function. None or several
    /// give null, which hides the pad and disables the motion path.
    /// </summary>
    private DmxTimelineValue? Axis(string function) { var a = _observed.Where(v => v.Function == function).ToArray(); return a.Length == 1 ? a[0] : null; }
    private double ReadAxis(string function)
    {
        // A missing or ambiguous coarse axis reads as 0, which puts the dot at the start of that
        // axis.
        var coarse = Axis(function)?.Value ?? 0;
        var fine = Axis(function + " fine");
        return fine == null ? coarse / 255.0 : (coarse * 256.0 + fine.Value) / 65535.0;
    }
    private void WriteAxis(string function, double position)
    {
        var coarse = Axis(function); if (coarse == null) return;
        // Drags past the pad edge are clamped to 0..1 here.
        position = Math.Clamp(position, 0, 1);
        var fine = Axis(function + " fine");
        if (fine != null)
        {
            // Splits 16 bits into high and low bytes. For 0.5, Math.Round(32767.5) rounds to even,
            // giving 32768, which becomes coarse 128 and fine 0.
            int raw = (int)Math.Round(position * 65535);
            coarse.Value = raw >> 8;
            fine.Value = raw & 255;
        }
        else coarse.Value = (int)Math.Round(position * 255);
    }
    private void ValueChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();
    private void Refresh()
    {
        foreach (var item in _swatches)
        {
            // A swatch is highlighted when the current value equals its preset, so two presets
            // with the same number both light up.
            item.Button.BorderBrush = item.Value.Value == item.Preset ? Brushes.DodgerBlue : Brushes.LightGray;
            item.Button.BorderThickness = new Thickness(item.Value.Value == item.Preset ? 2 : 1);
        }
        Canvas.SetLeft(Point, ReadAxis("Pan") * (Pad.Width - 12));
        Canvas.SetTop(Point, ReadAxis("Tilt") * (Pad.Height - 12));
        // The text shows only the coarse bytes, even when fine channels exist.
        PositionText.Text = $"Pan {Axis("Pan")?.Value ?? 0} / Tilt {Axis("Tilt")?.Value ?? 0}";
    }
    private void MoveTo(MouseEventArgs e)
    {
        var p = e.GetPosition(Pad);
        // Pointer positions are mapped back through the same 6-pixel inset that MotionPosition
        // uses. Results outside 0..1 are clamped by WriteAxis.
        WriteAxis("Pan", (p.X - 6) / (Pad.Width - 12));
        WriteAxis("Tilt", (p.Y - 6) / (Pad.Height - 12));
    }
    /// <summary>
    /// Capturing the mouse keeps the drag going when the pointer leaves the pad, until Pad_Up
    /// releases it.
    /// </summary>
    private void Pad_Down(object sender, MouseButtonEventArgs e) { Pad.CaptureMouse(); MoveTo(e); e.Handled = true; }
    private void Pad_Move(object sender, MouseEventArgs e) { if (Pad.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed) MoveTo(e); }
    /// <summary>
    /// Writes the release position once more before releasing capture.
    /// </summary>
    private void Pad_Up(object sender, MouseButtonEventArgs e) { if (Pad.IsMouseCaptured) { MoveTo(e); Pad.ReleaseMouseCapture(); } }
    // Reposition the dot for the new canvas size.
    private void Pad_SizeChanged(object sender, SizeChangedEventArgs e) { if (Point != null) Refresh(); }
    private void Center_Click(object sender, RoutedEventArgs e) { WriteAxis("Pan", 0.5); WriteAxis("Tilt", 0.5); }
}
