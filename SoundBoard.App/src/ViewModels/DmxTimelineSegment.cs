/*
 * View model for one segment on a DMX timeline: a named span with Start and Duration in timeline
 * units (40 pixels each), a set of channel values and optional keyframes. It listens to its value
 * collection and to each value's PropertyChanged, so any edit re-raises the derived preview
 * properties and clears the strobe cache. SetPreviewContext attaches a fixture and group track;
 * once both are set, sampling goes through group evaluation at absolute timeline time instead of
 * this segment's own animation. Sample builds detached single-moment segments, which PreviewBrush,
 * TextBrush and the strobe pattern use to turn animated state into brushes.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Services;

namespace SoundBoard.App.ViewModels
{
    public sealed class DmxTimelineSegment : ObservableObject
    {
        private List<DmxKeyframe> _keyframes = [];
        private string _name = DesktopText.Get("UI_Cue_49776ed9");
        private double _duration = 2d;
        /// <summary>
        /// Set only by SetPreviewContext; while this and _previewGroup are both non-null, Sample
        /// and the strobe bands evaluate through DmxGroupEvaluation.
        /// </summary>
        private DmxTimelineTrack? _previewFixture;
        private DmxTimelineTrack? _previewGroup;
        private double _start;
        private bool _isSelected;
        private ObservableCollection<DmxTimelineValue> _values = [];
        /// <summary>
        /// Exactly the values whose PropertyChanged currently has ValueChanged attached, so
        /// unsubscribing reaches them even after the collection is swapped or edited.
        /// </summary>
        private readonly HashSet<DmxTimelineValue> _observed = [];
        /// <summary>
        /// Strobe bands as fractions 0..1 of the segment, independent of pixel width; null means
        /// they must be rebuilt.
        /// </summary>
        private List<(double From, double To, double FlashesPerSecond)>? _strobeBands;
        /// <summary>
        /// Finished strobe brush, valid only for _cachedStrobeWidth; cleared together with
        /// _strobeBands.
        /// </summary>
        private Brush? _cachedStrobeBrush;
        private double _cachedStrobeWidth;

        /// <summary>
        /// Gives each current value the strobe calibration of the fixture mode channel at the same
        /// offset, or null for a group or an unmatched offset, then refreshes the previews that
        /// depend on the new context.
        /// </summary>
        public void SetPreviewContext(DmxTimelineTrack fixture, DmxTimelineTrack group)
        {
            _previewFixture = fixture;
            _previewGroup = group;
            foreach (var value in Values)
                value.StrobeCalibration = fixture.IsGroup ? null : fixture.Mode.Channels.FirstOrDefault(c => c.Offset == value.Offset)?.StrobeCalibration;
            RefreshInheritedPreview();
        }

        public void RefreshInheritedPreview()
        {
            OnPropertyChanged(nameof(PreviewBrush));
            OnPropertyChanged(nameof(TextBrush));
            InvalidateStrobePreview();
        }
        /// <summary>
        /// The setter has no equality check, so every assignment raises the full set of preview
        /// notifications.
        /// </summary>
        public List<DmxKeyframe> Keyframes
        {
            get => _keyframes;
            set
            {
                _keyframes = value;
                OnPropertyChanged(nameof(Keyframes));
                // Reuses ValueChanged with a null property name to refresh the brushes, clear the
                // strobe cache and re-raise HasMotion and MotionLabel.
                ValueChanged(null, new PropertyChangedEventArgs(null));
                OnPropertyChanged(nameof(AnimationLabel));
            }
        }
        [JsonIgnore]
        public string AnimationLabel => Keyframes.Count == 0 ? "" : DesktopText.Format("UI_0_keyframes_0e7a156a", Keyframes.Count);
        [JsonIgnore]
        public bool HasMotion => Values.Where(v => v.Function is "Pan" or "Tilt" or "Pan fine" or "Tilt fine")
            .Any(v => Keyframes.Any(k => k.Values.TryGetValue(v.Offset, out var value) && value != v.Value));
        [JsonIgnore]
        public string MotionLabel => HasMotion ? DesktopText.Get("UI_Pan_Tilt_path_green_start_1a135b04") : "";
        [JsonIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public double Start
        {
            get => _start;
            set
            {
                // SetProperty returns false for an unchanged value, so no redundant refresh; the
                // refresh matters because group-evaluated previews depend on absolute time.
                if (SetProperty(ref _start, value))
                {
                    OnPropertyChanged(nameof(Left));
                    RefreshInheritedPreview();
                }
            }
        }
        public double Duration
        {
            get => _duration;
            set
            {
                // Width and the strobe pixel mapping both scale with Duration, so a change must
                // clear the cached bands and brush.
                if (SetProperty(ref _duration, value))
                {
                    OnPropertyChanged(nameof(Width));
                    RefreshInheritedPreview();
                }
            }
        }

        /// <summary>
        /// Hooks the initial collection; the Values setter moves this hook whenever the collection
        /// is replaced.
        /// </summary>
        public DmxTimelineSegment() => _values.CollectionChanged += ValuesChanged;

        public ObservableCollection<DmxTimelineValue> Values
        {
            get => _values;
            set
            {
                // Detaching from the old collection first keeps it from refreshing this segment
                // after replacement; a null assignment becomes an empty collection.
                _values.CollectionChanged -= ValuesChanged;
                _values = value ?? [];
                _values.CollectionChanged += ValuesChanged;
                RefreshSubscriptions();
                OnPropertyChanged(nameof(Values));
            }
        }

        private void ValuesChanged(object? sender, NotifyCollectionChangedEventArgs e) => RefreshSubscriptions();
        /// <summary>
        /// Rebuilds subscriptions from scratch on every collection change instead of tracking adds
        /// and removes; nulls are skipped and the HashSet attaches a value listed twice only once.
        /// </summary>
        private void RefreshSubscriptions()
        {
            foreach (var value in _observed)
                value.PropertyChanged -= ValueChanged;
            _observed.Clear();
            foreach (var value in _values)
                if (value is not null && _observed.Add(value))
                    value.PropertyChanged += ValueChanged;
            OnPropertyChanged(nameof(PreviewBrush));
            OnPropertyChanged(nameof(TextBrush));
            InvalidateStrobePreview();
            OnPropertyChanged(nameof(HasMotion));
            OnPropertyChanged(nameof(MotionLabel));
        }
        private void ValueChanged(object? sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(PreviewBrush));
            OnPropertyChanged(nameof(TextBrush));
            InvalidateStrobePreview();
            OnPropertyChanged(nameof(HasMotion));
            OnPropertyChanged(nameof(MotionLabel));
        }
        [JsonIgnore]
        public Brush StrobeBrush => CreateStrobeBrush(Width);
        private void InvalidateStrobePreview() { _strobeBands = null; _cachedStrobeBrush = null; OnPropertyChanged(nameof(StrobeBrush)); }
        /// <summary>
        /// Two caches: bands in segment fractions, rebuilt only after invalidation, and the drawn
        /// brush, reused while the requested width is unchanged.
        /// </summary>
        public Brush CreateStrobeBrush(double width)
        {
            // Zero, negative or non-finite widths return early without touching either cache.
            if (!double.IsFinite(width) || width <= 0) return Brushes.Transparent;
            if (_cachedStrobeBrush is not null && _cachedStrobeWidth == width) return _cachedStrobeBrush;
            // A segment with no Strobe channel and no Strobe rule gets a transparent brush that is
            // not cached.
            if (!Values.Any(v => v.Function == "Strobe" || v.Rules.Any(r => r.Function == "Strobe"))) return Brushes.Transparent;
            if (_strobeBands is null)
            {
                // About 4.5 samples per pixel of the Width property, capped at 4096; Duration 2
                // gives Width 80 and 360 divisions.
                var divisions = Math.Clamp((int)Math.Ceiling(Math.Min(Width * 4.5, 4096)), 1, 4096);
                // A segment without keyframes or group context yields only 0 and 1, one interval;
                // otherwise a uniform grid is added so changing intensity is resolved, with
                // duplicates removed and points sorted.
                double[] positions = PreviewSamplePositions().Concat(Keyframes.Count > 0 || _previewGroup is not null ? Enumerable.Range(0, divisions + 1).Select(i => (double)i / divisions) : []).Distinct().OrderBy(p => p).ToArray();
                var offsets = Values.Select(v => v.Offset).ToHashSet();
                var bands = new List<(double From, double To, double FlashesPerSecond)>();
                for (var i = 0; i + 1 < positions.Length; i++)
                {
                    // Each interval is judged at its midpoint; group evaluation clamps just below
                    // 1 so the last interval stays inside this segment's time.
                    var middle = (positions[i] + positions[i + 1]) / 2d;
                    var frame = _previewGroup is not null && _previewFixture is not null
                        ? DmxGroupEvaluation.Evaluate(_previewFixture, _previewGroup, Start + Duration * Math.Min(middle, .999999999), null)
                        : DmxAnimation.Evaluate(this, middle);
                    var intensity = 0;
                    foreach (var v in Values)
                    {
                        var value = frame[v.Offset];
                        // First rule whose value range contains this channel's value and whose
                        // condition channel belongs to this segment and lies within its condition
                        // range.
                        var rule = v.Rules.FirstOrDefault(r => value >= r.ValueMin && value <= r.ValueMax && offsets.Contains(r.ConditionChannel) && frame.TryGetValue(r.ConditionChannel, out var condition) && condition >= r.ConditionMin && condition <= r.ConditionMax);
                        // Calibration wins; otherwise a Strobe rule maps its range onto 1..255,
                        // e.g. range 10..20 with value 15 gives 1 + 5*254/10 = 128 in integer
                        // math, and a single-value range gives 255.
                        var channelIntensity = v.StrobeCalibration is not null
                            ? v.StrobeCalibration.Normalize(value)
                            : rule == null
                                ? v.Function == "Strobe" ? value : 0
                                : rule.Function != "Strobe" ? 0 :
                                    rule.ValueMax == rule.ValueMin ? 255 : 1 + ((value - rule.ValueMin) * 254 / (rule.ValueMax - rule.ValueMin));
                        intensity = Math.Max(intensity, channelIntensity);
                    }
                    if (intensity > 0)
                    {
                        // Intensity sets the flash period: 255 gives about 0.1667 s, or 6 flashes
                        // per second, while 1 gives about 0.0211 s, roughly 47 per second.
                        var duration = .020833333333333332 + (Math.Clamp(intensity, 0, 255) / 255d * .14583333333333331);
                        var flashesPerSecond = 1d / duration;
                        // A band that continues the previous one at the same rate is extended
                        // instead of added, keeping the list short.
                        if (bands.Count > 0 && bands[^1].To == positions[i] && bands[^1].FlashesPerSecond == flashesPerSecond) bands[^1] = (bands[^1].From, positions[i + 1], flashesPerSecond);
                        else bands.Add((positions[i], positions[i + 1], flashesPerSecond));
                    }
                }
                _strobeBands = bands;
            }
            var group = new DrawingGroup();
            var previousEnd = 0d;
            var previousFrom = -1d;
            foreach (var band in _strobeBands)
            {
                var from = band.From * width;
                var to = band.To * width;
                // Pixels per flash period at this band's rate, given the segment's duration.
                var periodWidth = width / (Duration * band.FlashesPerSecond);
                // previousEnd carries flash phase across touching bands so the pattern stays
                // continuous; a gap between bands restarts phase at zero.
                if (band.From != previousFrom) previousEnd = 0;
                var end = previousEnd + ((to - from) / periodWidth);
                // Only the second half of each flash period is drawn black; with periodWidth 10, a
                // band 0..35 px and phase 0 gives end 3.5 and stripes 5-10, 15-20 and 25-30,
                // leaving phase 0.5.
                for (var period = Math.Floor(previousEnd); period + .5 < end; period++)
                {
                    var itemFrom = from + (Math.Max(0d, period + .5 - previousEnd) * periodWidth);
                    var itemTo = from + (Math.Min(end, period + 1) - previousEnd) * periodWidth;
                    if (itemTo <= itemFrom) continue;
                    group.Children.Add(new GeometryDrawing(Brushes.Black, null, new RectangleGeometry(new Rect(itemFrom, 0, itemTo - itemFrom, 1))));
                }
                previousEnd = end - Math.Floor(end);
                previousFrom = band.To;
            }
            _cachedStrobeWidth = width;
            // An empty drawing is cached as transparent for this width too.
            if (group.Children.Count == 0) return _cachedStrobeBrush = Brushes.Transparent;
            // The viewbox is width by 1 with Fill stretch, so each 1-unit-high stripe spans the
            // full height of the target element.
            var brush = new DrawingBrush(group) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, width, 1), Stretch = Stretch.Fill };
            brush.Freeze();
            return _cachedStrobeBrush = brush;
        }
        [JsonIgnore]
        public Brush TextBrush
        {
            get
            {
                // A strobing segment always gets white text, whatever its colour.
                if (PreviewStrobeIntensity() > 0) return Brushes.White;
                var background = PreviewBrush;
                // Relies on PreviewBrush returning either a SolidColorBrush or a
                // LinearGradientBrush.
                Color[] colors = background is SolidColorBrush solid ? [solid.Color] : ((LinearGradientBrush)background).GradientStops.Select(s => s.Color).ToArray();
                // Averages the relative luminance of all stops; above 0.179 the background counts
                // as light and gets black text.
                return colors.Select(c => .2126 * ColorLuminance(c.R) + .7152 * ColorLuminance(c.G) + .0722 * ColorLuminance(c.B)).Average() > .179 ? Brushes.Black : Brushes.White;
            }
        }

        /// <summary>
        /// Highest strobe intensity any value reports, given its sibling values, across the preview
        /// sample points; 0 when nothing reports any.
        /// </summary>
        private int PreviewStrobeIntensity() => PreviewSamplePositions().Distinct().Select(Sample)
            .SelectMany(sample => sample.Values.Select(v => v.StrobeIntensity(sample.Values))).DefaultIfEmpty(0).Max();

        /// <summary>
        /// Samples 0, 1, every keyframe and, with a group, every group keyframe and segment edge
        /// inside this span, each with a point 1e-9 earlier so both sides of a step are seen; Start
        /// 4, Duration 2 and a group edge at 5 add 0.5 and 0.499999999.
        /// </summary>
        private IEnumerable<double> PreviewSamplePositions() => Keyframes.Select(k => k.Position).Append(0).Append(1)
            .Concat(_previewGroup is null || Duration <= 0 ? [] : _previewGroup.Segments.SelectMany(s => s.Keyframes.Select(k => s.Start + k.Position * s.Duration).Append(s.Start).Append(s.Start + s.Duration))
                .Where(t => t >= Start && t <= Start + Duration).SelectMany(t => new[] { Math.Max(0, (t - Start) / Duration - 1e-9), (t - Start) / Duration }));

        /// <summary>
        /// sRGB channel to linear light for the luminance sum; 128 becomes about 0.216.
        /// </summary>
        internal static double ColorLuminance(byte component)
        {
            var c = component / 255d;
            return c <= .04045 ? c / 12.92 : Math.Pow((c + .055) / 1.055, 2.4);
        }

        [JsonIgnore]
        public Brush PreviewBrush
        {
            get
            {
                // Animated or group-driven segments become a 33-stop horizontal gradient; each
                // sample has no keyframes or context, so its own PreviewBrush takes the static
                // path below.
                if (Keyframes.Count > 0 || _previewGroup is not null)
                {
                    var brush = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 0) };
                    const int steps = 32;
                    for (var i = 0; i <= steps; i++)
                    {
                        var source = Sample((double)i / steps).PreviewBrush;
                        var color = source is SolidColorBrush solid ? solid.Color : ((LinearGradientBrush)source).GradientStops[0].Color;
                        brush.GradientStops.Add(new(color, (double)i / steps));
                    }
                    brush.Freeze();
                    return brush;
                }
                // Colour channels are walked in offset order and collected into heads; a function
                // already present in the current head closes it and starts the next.
                var groups = new List<Dictionary<string, int>>();
                var current = new Dictionary<string, int>();
                foreach (var value in Values.Where(v => v is not null).OrderBy(v => v.Offset))
                {
                    var function = value.ResolveFunction(Values);
                    if (function is "Red" or "Green" or "Blue" or "White")
                    {
                        // Red+Blue+White remains one MagentaWhite head; a second Blue
                        // starts a second full RGBW/magenta-white head to its right.
                        if (current.ContainsKey(function)) { groups.Add(current); current = []; }
                        current[function] = Math.Clamp(value.Value, 0, 255);
                    }
                }
                if (current.Count > 0) groups.Add(current);
                var dimmers = Values.Where(v => v?.ResolveFunction(Values) == "Dimmer").ToArray();
                // A dimmer scales colours only when exactly one exists; with none or several, full
                // intensity is used.
                var intensity = dimmers.Length == 1 ? Math.Clamp(dimmers[0].Value, 0, 255) / 255d : 1;
                var colors = groups.Select(g =>
                {
                    var white = g.GetValueOrDefault("White");
                    return Color.FromRgb(C("Red"), C("Green"), C("Blue"));
                    // White is added to each RGB component, capped at 255, then dimmed: Red 200,
                    // White 100 and dimmer 128 give 255 * 0.502, about 128.
                    byte C(string component) => (byte)Math.Round(Math.Min(255, g.GetValueOrDefault(component) + white) * intensity);
                }).ToArray();
                // Without RGBW heads, falls back to colour-wheel presets whose value exactly
                // equals the channel value, parsed from their colour strings.
                if (colors.Length == 0) colors = Values
                    .Where(v => v.Function == "Color wheel")
                    .Select(v => v.ColorPresets.FirstOrDefault(p => p.Value == v.Value)).Where(p => p is not null)
                    .Select(p => (Color)ColorConverter.ConvertFromString(p!.Color))
                    .Select(c => Color.FromRgb((byte)Math.Round(c.R * intensity), (byte)Math.Round(c.G * intensity), (byte)Math.Round(c.B * intensity)))
                    .ToArray()!;
                Brush final;
                // No colour information at all shows a neutral grey.
                if (colors.Length == 0) final = new SolidColorBrush(Color.FromRgb(110, 124, 138));
                else if (colors.Length == 1) final = new SolidColorBrush(colors[0]);
                else
                {
                    var brush = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 0) };
                    // Two stops per colour give hard-edged equal bands; two colours fill 0..0.5
                    // and 0.5..1.
                    for (var i = 0; i < colors.Length; i++) { brush.GradientStops.Add(new(colors[i], (double)i / colors.Length)); brush.GradientStops.Add(new(colors[i], (double)(i + 1) / colors.Length)); }
                    final = brush;
                }
                final.Freeze(); return final;
            }
        }
        [JsonIgnore]
        public double Left => Start * 40;

        /// <summary>
        /// Position is a fraction of the segment; the result holds evaluated values and no
        /// keyframes or preview context, so its brushes reflect that single moment.
        /// </summary>
        public DmxTimelineSegment Sample(double position)
        {
            var values = _previewGroup is not null && _previewFixture is not null
                ? DmxGroupEvaluation.Evaluate(_previewFixture, _previewGroup, Start + Duration * Math.Min(position, .999999999), null)
                : DmxAnimation.Evaluate(this, position);
            return new DmxTimelineSegment
            {
                Values = new(Values.Select(v => new DmxTimelineValue
                {
                    Offset = v.Offset,
                    Name = v.Name,
                    Function = v.Function,
                    StrobeCalibration = v.StrobeCalibration,
                    IsGroupStrobe = v.IsGroupStrobe,
                    Value = values[v.Offset],
                    Rules = v.Rules,
                    ColorPresets = v.ColorPresets
                }))
            };
        }

        [JsonIgnore]
        public double Width => Duration * 40;

        /// <summary>
        /// Copies keyframes, rules and group channel definitions through their Copy methods and
        /// makes a new preset list; IsSelected, preview context and StrobeCalibration are not
        /// carried over, so SetPreviewContext must run again for the copy.
        /// </summary>
        public DmxTimelineSegment Copy() => new()
        {
            Name = Name,
            Start = Start,
            Duration = Duration,
            Keyframes = Keyframes.Select(k => k.Copy()).ToList(),
            Values = new(Values.Select(v => new DmxTimelineValue
            {
                IsGroupStrobe = v.IsGroupStrobe,
                GroupChannelDefinition = v.GroupChannelDefinition?.Copy(),
                Offset = v.Offset,
                Name = v.Name,
                Function = v.Function,
                Value = v.Value,
                IsOverride = v.IsOverride,
                CanInherit = v.CanInherit,
                ColorPresets = [.. v.ColorPresets],
                Rules = v.Rules.Select(r => r.Copy()).ToList()
            }))
        };
    }
}
