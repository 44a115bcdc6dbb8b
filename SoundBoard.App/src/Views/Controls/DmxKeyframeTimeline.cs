/*
 * Draws a DMX timeline segment across the control's width: time ticks with second labels, an
 * optional audio waveform, the segment's preview and strobe stripe, a flag for each keyframe and a
 * red preview line. Positions are fractions from 0 to 1 of the segment, mapped into the width
 * minus 14 pixels of padding on each side. Mouse input never changes keyframes itself. Clicking a
 * flag raises SelectKeyframe, dragging an inner keyframe raises MoveKeyframe with clamped
 * positions, and clicking elsewhere raises Seek; applying any change is left to the handlers of
 * these events.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views.Controls
{
    public sealed class DmxKeyframeTimeline : FrameworkElement
    {
        public static readonly DependencyProperty WaveformProperty =
            DependencyProperty.Register(nameof(Waveform), typeof(DmxWaveform), typeof(DmxKeyframeTimeline),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public DmxWaveform? Waveform
        {
            get => (DmxWaveform?)GetValue(WaveformProperty);
            set => SetValue(WaveformProperty, value);
        }
        /// <summary>
        /// Unlike Waveform, these are plain properties. Setting them does not redraw, so callers
        /// must call InvalidateVisual after changing them.
        /// </summary>
        public DmxTimelineSegment? Segment { get; set; }
        public DmxKeyframe? Selected { get; set; }
        public double PreviewPosition { get; set; }
        public event Action<DmxKeyframe>? SelectKeyframe;
        public event Action<DmxKeyframe, double>? MoveKeyframe;
        public event Action<double>? Seek;

        const double PaddingX = 14;
        DmxKeyframe? _dragging;
        double _grabOffset;
        /// <summary>
        /// Never below 1, so a control narrower than its padding still maps positions without
        /// dividing by zero in PositionAt.
        /// </summary>
        double PlotWidth => Math.Max(1, ActualWidth - PaddingX * 2);
        double X(double position) => PaddingX + position * PlotWidth;
        /// <summary>
        /// For example, at width 228 the plot is 200 pixels wide, so x = 114 gives (114 - 14) / 200
        /// = 0.5. Any x left of the padding clamps to 0.
        /// </summary>
        public double PositionAt(double x) => Math.Clamp((x - PaddingX) / PlotWidth, 0, 1);

        public DmxKeyframeTimeline()
        {
            Height = 180;
            Focusable = true;
            ClipToBounds = true;
            SizeChanged += (_, _) => InvalidateVisual();
            // Drops any drag in progress if the control leaves the tree mid-drag.
            Unloaded += (_, _) => { _dragging = null; if (IsMouseCaptured) ReleaseMouseCapture(); };
        }

        void Text(DrawingContext drawing, string text, double x, double y, Brush brush)
        {
            var typeface = new Typeface("Segoe UI");
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                typeface, 11, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Labels are shifted left so they never run past the right edge; the final duration
            // label drawn at X(1) ends flush with that edge.
            drawing.DrawText(formatted, new Point(Math.Clamp(x, 0, Math.Max(0, ActualWidth - formatted.Width)), y));
        }

        protected override void OnRender(DrawingContext drawing)
        {
            base.OnRender(drawing);
            // A transparent fill makes the whole area hit-testable, so clicks between markers
            // still reach the mouse handlers.
            drawing.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            var segment = Segment;
            // Beyond the background, nothing is drawn for a missing or zero-length segment, or
            // when the width is no more than twice the padding.
            if (segment == null || segment.Duration <= 0 || ActualWidth <= 28) return;
            var labelBrush = TryFindResource("BrushTextPrimary") as Brush ?? Brushes.DimGray;

            // The stripe moves down to leave room for the waveform band centred at y 65.
            var stripeTop = Waveform == null ? 45.0 : 103.0;
            var stripe = new Rect(PaddingX, stripeTop, PlotWidth, 42);
            // Tick spacing aims for roughly 75 pixels per step, rounded up to 1, 2, 5 or 10 times
            // a power of ten. For example, 12 s over 300 pixels gives rawStep 12 / 4 = 3 and power
            // 1, so the step is 5 s.
            var rawStep = segment.Duration / Math.Max(2, Math.Floor(PlotWidth / 75));
            var power = Math.Pow(10, Math.Floor(Math.Log10(rawStep)));
            var step = new[] { 1.0, 2, 5, 10 }.First(n => n * power >= rawStep) * power;
            for (var time = 0.0; time < segment.Duration; time += step)
            {
                var x = X(time / segment.Duration);
                // Intermediate labels within 55 pixels of the end are skipped so they do not
                // collide with the duration label drawn after the loop.
                if (time == 0 || X(1) - x > 55)
                    Text(drawing, $"{time.ToString("0.###", CultureInfo.CurrentCulture)} s", x, 0, labelBrush);
                drawing.DrawLine(new Pen(Brushes.LightSlateGray, .5), new Point(x, 21), new Point(x, stripe.Bottom));
            }
            Text(drawing, $"{segment.Duration.ToString("0.###", CultureInfo.CurrentCulture)} s", X(1), 0, labelBrush);

            var waveform = Waveform;
            if (waveform != null && waveform.Peaks?.Length > 0 && waveform.SecondsPerPeak > 0)
            {
                drawing.DrawLine(new Pen(Brushes.LightSteelBlue, 1), new Point(PaddingX, 65), new Point(X(1), 65));
                // Draws one vertical line per pixel column, capped at 4096 columns. Each line
                // spans the loudest peak in its slice of time, scaled up to 28 pixels above and
                // below the centre line.
                var columns = Math.Clamp((int)Math.Ceiling(PlotWidth), 1, 4096);
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                    for (var column = 0; column < columns; column++)
                    {
                        // Column times are offset by segment.Start, so the waveform is read in
                        // absolute seconds while the tick labels count from the segment start.
                        var fromTime = segment.Start + segment.Duration * column / columns;
                        var toTime = segment.Start + segment.Duration * (column + 1) / columns;
                        var peak = Peak(waveform, fromTime, toTime);
                        var x = PaddingX + (column + .5) * PlotWidth / columns;
                        context.BeginFigure(new Point(x, 65 - peak * 28), false, false);
                        context.LineTo(new Point(x, 65 + peak * 28), true, false);
                    }
                geometry.Freeze();
                // The pen width matches the column width, so columns still touch when the 4096 cap
                // makes them wider than a pixel.
                drawing.DrawGeometry(null, new Pen(Brushes.SteelBlue, Math.Max(1, PlotWidth / columns)), geometry);
            }
            drawing.DrawRectangle(segment.PreviewBrush, new Pen(Brushes.SlateGray, 1), stripe);
            drawing.DrawRectangle(segment.CreateStrobeBrush(PlotWidth), null, stripe);
            Text(drawing, segment.Name, PaddingX + 5, stripeTop + 4, segment.TextBrush);

            foreach (var keyframe in segment.Keyframes)
            {
                var x = X(keyframe.Position);
                var isSelected = ReferenceEquals(keyframe, Selected);
                var markerBrush = isSelected ? Brushes.DarkOrange : Brushes.DodgerBlue;
                drawing.DrawLine(new Pen(markerBrush, isSelected ? 2 : 1), new Point(x, 27), new Point(x, stripe.Bottom));
                var flag = new StreamGeometry();
                using (var context = flag.Open())
                {
                    context.BeginFigure(new Point(x, 34), true, true);
                    context.LineTo(new Point(x - 6, 24), true, false);
                    context.LineTo(new Point(x + 6, 24), true, false);
                }
                drawing.DrawGeometry(markerBrush, new Pen(Brushes.White, .5), flag);
                if (isSelected)
                    Text(drawing, (keyframe.Position * segment.Duration).ToString("0.###", CultureInfo.CurrentCulture) + " s",
                        x, stripe.Bottom + 5, labelBrush);
            }
            var previewX = X(PreviewPosition);
            drawing.DrawLine(new Pen(Brushes.Crimson, 1), new Point(previewX, 35), new Point(previewX, stripe.Bottom));
        }

        /// <summary>
        /// Returns the largest peak from index floor(from / SecondsPerPeak) up to but not including
        /// ceil(to / SecondsPerPeak), both clamped to the array. For example, at 0.01 s per peak,
        /// 0.105 to 0.113 s reads indices 10 and 11. A reversed range, or one wholly outside the
        /// data, yields 0.
        /// </summary>
        public static float Peak(DmxWaveform waveform, double from, double to)
        {
            var start = Math.Clamp((int)Math.Floor(from / waveform.SecondsPerPeak), 0, waveform.Peaks.Length);
            var end = Math.Clamp((int)Math.Ceiling(to / waveform.SecondsPerPeak), 0, waveform.Peaks.Length);
            var maximum = 0f;
            for (var index = start; index < end; index++)
                maximum = Math.Max(maximum, waveform.Peaks[index]);
            return maximum;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (Segment == null) return;
            Focus();
            var mouse = e.GetPosition(this);
            // The keyframe nearest horizontally is chosen, but the selected one takes priority
            // within 6 pixels, so overlapping markers keep the current selection grabbable.
            var handle = Segment.Keyframes.OrderBy(k => Math.Abs(X(k.Position) - mouse.X)).FirstOrDefault();
            if (Selected != null && Math.Abs(X(Selected.Position) - mouse.X) <= 6) handle = Selected;
            // A hit needs the pointer inside the flag band, y 20 to 36, and within 8 pixels of the
            // marker. Any other click seeks.
            if (handle != null && mouse.Y >= 20 && mouse.Y <= 36 &&
                Math.Abs(X(handle.Position) - mouse.X) <= 8)
            {
                SelectKeyframe?.Invoke(handle);
                // Keyframes at exactly 0 or 1 can be selected but not dragged, so the segment's
                // end points stay fixed.
                if (handle.Position > 0 && handle.Position < 1)
                {
                    _dragging = handle;
                    // The grab offset keeps the marker from jumping to the pointer when a drag
                    // starts off-centre.
                    _grabOffset = mouse.X - X(handle.Position);
                    CaptureMouse();
                }
            }
            else Seek?.Invoke(PositionAt(mouse.X));
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging != null && IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
            {
                MoveKeyframe?.Invoke(_dragging, PositionAt(e.GetPosition(this).X - _grabOffset));
                InvalidateVisual();
                e.Handled = true;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_dragging == null) return;
            // Reports the final position once more on release before ending the drag.
            MoveKeyframe?.Invoke(_dragging, PositionAt(e.GetPosition(this).X - _grabOffset));
            _dragging = null;
            ReleaseMouseCapture();
            e.Handled = true;
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            // Losing capture for any reason ends the drag, so later mouse moves raise no
            // MoveKeyframe.
            _dragging = null;
            base.OnLostMouseCapture(e);
        }
    }
}
