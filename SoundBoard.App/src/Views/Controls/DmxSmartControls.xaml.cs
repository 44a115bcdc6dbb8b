/*
 * Shows fixture controls for one DMX mode: one row of colour swatches for each "Color wheel"
 * channel that has presets, and a pan/tilt pad whose dot follows and sets the Pan and Tilt values.
 * Mode or Values changes, and loading, run Rebuild, which subscribes to every value's
 * PropertyChanged so that any later value change runs Refresh and redraws the swatch borders and
 * the dot. SetMotionPath samples a timeline segment through Services.DmxAnimation.Evaluate and
 * draws the pan/tilt path with numbered keyframe markers. ShowMotionPosition then moves a separate
 * point along that stored segment.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views.Controls;

public partial class DmxSmartControls : UserControl
{
    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(nameof(Mode), typeof(DmxModeDraft), typeof(DmxSmartControls), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(nameof(Values), typeof(IEnumerable<DmxTimelineValue>), typeof(DmxSmartControls), new PropertyMetadata(null, Changed));

    public DmxModeDraft? Mode { get => (DmxModeDraft?)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
    public IEnumerable<DmxTimelineValue>? Values { get => (IEnumerable<DmxTimelineValue>?)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    DmxTimelineSegment? _motionSegment;
    public void ShowMotionPosition(double position)
    {
        // The point is hidden unless a segment is set and Pan and Tilt each resolve to exactly one
        // value.
        if (_motionSegment == null || Axis("Pan") == null || Axis("Tilt") == null) { MotionPoint.Visibility = Visibility.Collapsed; return; }
        var point = MotionPosition(_motionSegment, Math.Clamp(position, 0, 1));
        Canvas.SetLeft(MotionPoint, point.X - 5);
        Canvas.SetTop(MotionPoint, point.Y - 5);
        MotionPoint.Visibility = Visibility.Visible;
    }
    Point MotionPosition(DmxTimelineSegment segment, double time)
    {
        // The evaluated array is indexed by channel offset, which is how Read picks the coarse and
        // fine bytes.
        var values = Services.DmxAnimation.Evaluate(segment, time, false);
        double Read(string function)
        {
            var coarse = Axis(function);
            var fine = Axis(function + " fine");
            // With a fine channel the two bytes form a 16-bit value, so coarse 128 and fine 0 give
            // 32768 / 65535 ≈ 0.5. Without one, coarse / 255 is used.
            return fine == null ? values[coarse!.Offset] / 255.0 : (values[coarse!.Offset] * 256 + values[fine.Offset]) / 65535.0;
        }
        // A 6-px inset on each side maps 0..1 onto 6..Width-6, the same inset MoveTo removes.
        return new(6 + Read("Pan") * (Pad.Width - 12), 6 + Read("Tilt") * (Pad.Height - 12));
    }
    public void SetMotionPath(DmxTimelineSegment? segment)
    {
        _motionSegment = segment;
        MotionLayer.Children.Clear();
        MotionPoint.Visibility = Visibility.Collapsed;
        if (segment == null || Axis("Pan") == null || Axis("Tilt") == null) return;
        // Keyframe positions plus both ends, deduplicated and sorted, so keyframes at 0.5 give the
        // intervals [0, 0.5] and [0.5, 1].
        var times = segment.Keyframes.Select(k => k.Position).Append(0).Append(1).Distinct().OrderBy(t => t).ToArray();
        // Points per interval shrink as intervals grow: 2 intervals give 512, clamped to 40; 1000
        // intervals give 1, raised to 2.
        int samples = Math.Clamp(1024 / Math.Max(1, times.Length - 1), 2, 40);
        void Join(Point a, Point b)
        {
            // Gaps under half a pixel are skipped, so a dashed connector appears only where the
            // value at an exact boundary differs from the value just inside it.
            if ((a - b).Length >= 0.5) MotionLayer.Children.Add(new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = Brushes.Teal, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 3, 3 } });
        }
        for (int i = 0; i < times.Length - 1; i++)
        {
            double start = times[i], end = times[i + 1];
            var curve = new Polyline { Stroke = Brushes.Teal, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
            // The fraction is kept just inside (0, 1), so each curve shows the motion strictly
            // within its interval. The exact boundary values are drawn by Join.
            for (int sample = 0; sample <= samples; sample++) curve.Points.Add(MotionPosition(segment, start + (end - start) * Math.Clamp(sample / (double)samples, 0.0000001, 0.9999999)));
            MotionLayer.Children.Add(curve);
            Join(MotionPosition(segment, start), curve.Points[0]);
            Join(curve.Points[^1], MotionPosition(segment, end));
        }
        for (int i = 0; i < times.Length; i++)
        {
            var point = MotionPosition(segment, times[i]);
            var marker = new Ellipse { Width = 8, Height = 8, Fill = Brushes.White, Stroke = Brushes.Teal, StrokeThickness = 2 };
            Canvas.SetLeft(marker, point.X - 4);
            Canvas.SetTop(marker, point.Y - 4);
            MotionLayer.Children.Add(marker);
            // Markers are numbered from 1 in time order, and the segment's start and end count as
            // markers.
            var label = new TextBlock { Text = (i + 1).ToString(), FontSize = 10, Foreground = Brushes.Teal, Background = Brushes.White };
            // Labels are kept inside the pad, leaving 24 px at the right and 14 px at the bottom
            // for the text.
            Canvas.SetLeft(label, Math.Clamp(point.X + 6, 0, Pad.Width - 24));
            Canvas.SetTop(label, Math.Clamp(point.Y - 16, 0, Pad.Height - 14));
            MotionLayer.Children.Add(label);
        }
    }

    /// <summary>
    /// Values whose PropertyChanged currently has ValueChanged attached; Detach unsubscribes them.
    /// </summary>
    readonly List<DmxTimelineValue> _observed = new();
    /// <summary>
    /// Each swatch with the value it sets and its preset, so Refresh can highlight the button whose
    /// preset matches.
    /// </summary>
    readonly List<(Button Button, DmxTimelineValue Value, int Preset)> _swatches = new();

    public DmxSmartControls()
    {
        InitializeComponent();
        // Rebuild runs on load because property changes made before the named elements exist
        // return early.
        Loaded += (_, _) => Rebuild();
        Unloaded += (_, _) => Detach();
    }

    static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((DmxSmartControls)d).Rebuild();

    void Detach()
    {
        foreach (var value in _observed) value.PropertyChanged -= ValueChanged;
        _observed.Clear();
    }

    void Rebuild()
    {
        // Colors is null until InitializeComponent has created it.
        if (Colors == null) return;
        // Unsubscribing first keeps repeated rebuilds from attaching ValueChanged twice to the
        // same value.
        Detach();
        Colors.Children.Clear();
        _swatches.Clear();
        if (Values != null)
            foreach (var value in Values)
            {
                _observed.Add(value);
                value.PropertyChanged += ValueChanged;
            }
        foreach (var channel in Mode?.Channels.Where(c => c.Function == "Color wheel" && c.ColorPresets.Count > 0) ?? Enumerable.Empty<DmxChannelDraft>())
        {
            // A channel needs a value with the same offset and function; otherwise it gets no
            // swatches.
            var value = _observed.FirstOrDefault(v => v.Offset == channel.Offset && v.Function == channel.Function);
            if (value == null) continue;
            Colors.Children.Add(new TextBlock { Text = channel.Name, FontWeight = FontWeights.SemiBold, Margin = new(0, 10, 0, 8) });
            var panel = new WrapPanel(); Colors.Children.Add(panel);
            foreach (var preset in channel.ColorPresets)
            {
                var button = new Button { Width = 32, Height = 32, Margin = new(0, 0, 6, 6), Padding = new(3), Style = (Style)FindResource("DefaultButton"), ToolTip = $"{preset.Name} ({preset.Value})" };
                Services.DesktopText.SetAutomationName(button, preset.Name);
                button.Content = new Border { Width = 20, Height = 20, Background = (Brush)new BrushConverter().ConvertFromString(preset.Color)!, BorderBrush = Brushes.Gray, BorderThickness = new(1), CornerRadius = new(3) };
                // Setting the value raises PropertyChanged, which runs Refresh and moves the
                // highlight to this swatch.
                button.Click += (_, _) => value.Value = preset.Value;
                panel.Children.Add(button); _swatches.Add((button, value, preset.Value));
            }
        }
        PositionPanel.Visibility = Axis("Pan") != null && Axis("Tilt") != null ? Visibility.Visible : Visibility.Collapsed;
        Refresh();
    }

    /// <summary>
    /// Null when no value, or more than one value, has this function.
    /// </summary>
    DmxTimelineValue? Axis(string function)
    {
        var values = _observed.Where(v => v.Function == function).ToArray();
        return values.Length == 1 ? values[0] : null;
    }

    double ReadAxis(string function)
    {
        // A missing coarse axis reads as 0.
        var coarse = Axis(function)?.Value ?? 0;
        var fine = Axis(function + " fine");
        return fine == null ? coarse / 255.0 : (coarse * 256 + fine.Value) / 65535.0;
    }

    void WriteAxis(string function, double position)
    {
        var coarse = Axis(function);
        if (coarse == null) return;
        position = Math.Clamp(position, 0, 1);
        var fine = Axis(function + " fine");
        if (fine != null)
        {
            // The 16-bit result is split into two bytes: 0.5 gives 32768, so coarse becomes 128
            // and fine becomes 0.
            int resolved = (int)Math.Round(position * 65535);
            coarse.Value = resolved >> 8;
            fine.Value = resolved & 0xFF;
        }
        else coarse.Value = (int)Math.Round(position * 255);
    }

    void ValueChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

    void Refresh()
    {
        foreach (var (button, value, preset) in _swatches)
        {
            button.BorderBrush = value.Value == preset ? Brushes.DodgerBlue : Brushes.LightGray;
            button.BorderThickness = new(value.Value == preset ? 2 : 1);
        }
        // The dot's left edge spans 0..Width-12, which matches the inset that MoveTo subtracts.
        Canvas.SetLeft(Point, ReadAxis("Pan") * (Pad.Width - 12));
        Canvas.SetTop(Point, ReadAxis("Tilt") * (Pad.Height - 12));
        // Shows the raw coarse bytes, not the combined 16-bit position.
        PositionText.Text = $"Pan {Axis("Pan")?.Value ?? 0} / Tilt {Axis("Tilt")?.Value ?? 0}";
    }

    void MoveTo(MouseEventArgs e)
    {
        var p = e.GetPosition(Pad);
        WriteAxis("Pan", (p.X - 6) / (Pad.Width - 12));
        WriteAxis("Tilt", (p.Y - 6) / (Pad.Height - 12));
    }
    /// <summary>
    /// Capturing the mouse keeps the drag going when the pointer leaves the pad, and WriteAxis
    /// clamps positions outside it.
    /// </summary>
    void Pad_Down(object sender, MouseButtonEventArgs e) { Pad.CaptureMouse(); MoveTo(e); e.Handled = true; }
    void Pad_Move(object sender, MouseEventArgs e) { if (Pad.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed) MoveTo(e); }
    /// <summary>
    /// The release point is written before capture ends, so the last position is kept.
    /// </summary>
    void Pad_Up(object sender, MouseButtonEventArgs e) { if (Pad.IsMouseCaptured) { MoveTo(e); Pad.ReleaseMouseCapture(); } }
    void Pad_SizeChanged(object sender, SizeChangedEventArgs e) { if (Point != null) Refresh(); }
    /// <summary>
    /// Without fine channels, 0.5 × 255 = 127.5 rounds to even, giving 128.
    /// </summary>
    void Center_Click(object sender, RoutedEventArgs e) { WriteAxis("Pan", .5); WriteAxis("Tilt", .5); }
}
