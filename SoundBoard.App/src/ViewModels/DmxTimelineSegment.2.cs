/*
 * Holds one timed block of DMX channel values with optional keyframes, and turns those values into
 * brushes and labels for the timeline view. Values and every item in it are watched: any
 * collection change rebuilds the item subscriptions, and any item change re-raises the preview,
 * text, strobe and motion notifications. PreviewBrush either samples the segment at 33 points,
 * when keyframes exist or a preview group is set, or derives colours from the RGBW, dimmer and
 * colour-wheel channels. Sample uses group evaluation only after SetPreviewContext has supplied
 * both a fixture and a group.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Services;

namespace SoundBoard.App.ViewModels;

public sealed class DmxTimelineSegment : ObservableObject
{
    private List<DmxKeyframe> _keyframes = [];
    private string _name = DesktopText.Get("UI_Cue_49776ed9");
    private double _start;
    private double _duration = 2;
    private ObservableCollection<DmxTimelineValue> _values = [];
    private bool _isSelected;
    private DmxTimelineTrack _previewFixture;
    private DmxTimelineTrack _previewGroup;
    /// <summary>
    /// Values currently subscribed to, so RefreshSubscriptions can detach every one before
    /// re-attaching; the set also keeps a value listed twice from being subscribed twice.
    /// </summary>
    private readonly HashSet<DmxTimelineValue> _observed = [];
    /// <summary>
    /// Attaches to the initial collection; the Values setter moves this handler when the collection
    /// is replaced.
    /// </summary>
    public DmxTimelineSegment() => _values.CollectionChanged += ValuesChanged;
    public void SetPreviewContext(DmxTimelineTrack fixture, DmxTimelineTrack group)
    {
        _previewFixture = fixture;
        _previewGroup = group;
        RefreshInheritedPreview();
    }
    public void RefreshInheritedPreview() { OnPropertyChanged(nameof(PreviewBrush)); OnPropertyChanged(nameof(TextBrush)); }
    /// <summary>
    /// Calls ValueChanged with no sender so that brush and motion bindings refresh, because
    /// keyframes change what the segment samples to.
    /// </summary>
    public List<DmxKeyframe> Keyframes { get => _keyframes; set { _keyframes = value; OnPropertyChanged(nameof(Keyframes)); ValueChanged(null, new(null)); OnPropertyChanged(nameof(AnimationLabel)); } }
    [JsonIgnore]
    public string AnimationLabel => Keyframes.Count == 0 ? "" : DesktopText.Format("UI_0_keyframes_0e7a156a", Keyframes.Count);
    [JsonIgnore]
    public bool HasMotion => Values.Where(v => v.Function is "Pan" or "Tilt" or "Pan fine" or "Tilt fine")
        .Any(v => Keyframes.Any(k => k.Values.TryGetValue(v.Offset, out var value) && value != v.Value));
    [JsonIgnore]
    public string MotionLabel => HasMotion ? DesktopText.Get("UI_Pan_Tilt_path_green_start_1a135b04") : "";
    [JsonIgnore]
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public double Start { get => _start; set { if (SetProperty(ref _start, value)) { OnPropertyChanged(nameof(Left)); RefreshInheritedPreview(); } } }
    [JsonIgnore]
    public double Left => Start * 40;
    public double Duration { get => _duration; set { if (SetProperty(ref _duration, value)) { OnPropertyChanged(nameof(Width)); RefreshInheritedPreview(); } } }
    /// <summary>
    /// Position is a fraction of the duration. With a group context it becomes absolute time,
    /// capped just below the end, so Start 2, Duration 4, position 0.5 gives 4. The result is a new
    /// segment with the channel metadata and sampled values looked up by offset, but with no
    /// keyframes and no context, so its PreviewBrush takes the static colour path.
    /// </summary>
    public DmxTimelineSegment Sample(double position)
    {
        var values = _previewGroup is not null && _previewFixture is not null
            ? DmxGroupEvaluation.Evaluate(_previewFixture, _previewGroup, Start + Duration * Math.Min(position, 0.999999999))
            : DmxAnimation.Evaluate(this, position);
        return new() { Values = new(Values.Select(v => new DmxTimelineValue { Offset = v.Offset, Name = v.Name, Function = v.Function, Value = values[v.Offset], Rules = v.Rules, ColorPresets = v.ColorPresets })) };
    }
    [JsonIgnore]
    public double Width => Duration * 40;
    public ObservableCollection<DmxTimelineValue> Values
    {
        get => _values;
        set
        {
            // Detaches from the old collection first so it stops notifying this segment; a null
            // value becomes an empty collection.
            _values.CollectionChanged -= ValuesChanged;
            _values = value ?? [];
            _values.CollectionChanged += ValuesChanged;
            RefreshSubscriptions();
            OnPropertyChanged(nameof(Values));
        }
    }
    private void ValuesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RefreshSubscriptions();
    private void RefreshSubscriptions()
    {
        // Rebuilding every subscription handles adds, removes and resets the same way.
        foreach (var value in _observed) value.PropertyChanged -= ValueChanged;
        _observed.Clear();
        foreach (var value in _values)
            if (value is not null && _observed.Add(value)) value.PropertyChanged += ValueChanged;
        OnPropertyChanged(nameof(PreviewBrush));
        OnPropertyChanged(nameof(TextBrush));
        OnPropertyChanged(nameof(StrobeBrush));
        OnPropertyChanged(nameof(HasMotion));
        OnPropertyChanged(nameof(MotionLabel));
    }
    private void ValueChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(PreviewBrush));
        OnPropertyChanged(nameof(TextBrush));
        OnPropertyChanged(nameof(StrobeBrush));
        OnPropertyChanged(nameof(HasMotion));
        OnPropertyChanged(nameof(MotionLabel));
    }
    [JsonIgnore]
    public Brush StrobeBrush
    {
        get
        {
            // Highest strobe intensity over the base values and each keyframe's sample; with
            // nothing to compare, DefaultIfEmpty yields zero and the brush is transparent.
            var speed = Keyframes.Select(k => Sample(k.Position)).Prepend(this)
                .SelectMany(s => s.Values.Select(v => v.StrobeIntensity(s.Values))).DefaultIfEmpty().Max();
            if (speed <= 0) return Brushes.Transparent;
            // Tile size shrinks as speed rises: speed 255 gives 2 × round(12 − 9) = 6, speed 128
            // gives 14, speed 1 gives 24.
            var segment = 2 * Math.Round(12 - Math.Clamp(speed, 0, 255) / 255.0 * 9);
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new(0, 0, segment, segment))));
            // Black fills the right half of each tile, which produces vertical stripes when tiled.
            group.Children.Add(new GeometryDrawing(Brushes.Black, null, new RectangleGeometry(new(segment / 2, 0, segment / 2, segment))));
            var brush = new DrawingBrush(group) { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute, Viewport = new(0, 0, segment, segment), Stretch = Stretch.Fill };
            brush.Freeze();
            return brush;
        }
    }
    [JsonIgnore]
    public Brush TextBrush => Values.Any(v => v.StrobeIntensity(Values) > 0) ? Brushes.White : (PreviewBrush is SolidColorBrush solid ? [solid.Color] : ((LinearGradientBrush)PreviewBrush).GradientStops.Select(s => s.Color).ToArray()).Average(c => .2126 * Linear(c.R) + .7152 * Linear(c.G) + .0722 * Linear(c.B)) <= .179 ? Brushes.White : Brushes.Black;
    [JsonIgnore]
    public Brush PreviewBrush
    {
        get
        {
            // Samples at 0, 1/32, … 1; each sample takes the static path, and for a banded sample
            // the first stop's colour is used.
            if (Keyframes.Count > 0 || _previewGroup is not null)
            {
                var gradient = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 0) };
                const int steps = 32;
                for (var i = 0; i <= steps; i++)
                {
                    var sampleBrush = Sample(i / (double)steps).PreviewBrush;
                    var color = sampleBrush is SolidColorBrush solid ? solid.Color : ((LinearGradientBrush)sampleBrush).GradientStops[0].Color;
                    gradient.GradientStops.Add(new(color, i / (double)steps));
                }
                gradient.Freeze();
                return gradient;
            }
            // Walks colour channels in offset order; a function that repeats starts a new group,
            // so RGB at offsets 1–3 and again at 4–6 gives two colour cells.
            var groups = new List<Dictionary<string, int>>();
            var current = new Dictionary<string, int>();
            foreach (var value in Values.Where(v => v is not null).OrderBy(v => v.Offset))
            {
                var function = value.ResolveFunction(Values);
                if (function is "Red" or "Green" or "Blue" or "White")
                {
                    if (current.ContainsKey(function))
                    {
                        groups.Add(current);
                        current = [];
                    }
                    current[function] = Math.Clamp(value.Value, 0, 255);
                }
            }
            if (current.Count > 0) groups.Add(current);
            var dimmers = Values.Where(v => v?.ResolveFunction(Values) == "Dimmer").ToArray();
            // Dimming applies only with exactly one dimmer channel; none or several mean full
            // intensity. A dimmer at 128 gives about 0.502.
            var intensity = dimmers.Length == 1 ? Math.Clamp(dimmers[0].Value, 0, 255) / 255.0 : 1;
            var colors = groups.Select(g =>
            {
                var white = g.GetValueOrDefault("White");
                // White is added to each primary, capped at 255, then scaled: red 200 plus white
                // 100 at full intensity gives 255.
                byte Component(string c) => (byte)Math.Round(Math.Min(255, g.GetValueOrDefault(c) + white) * intensity);
                return Color.FromRgb(Component("Red"), Component("Green"), Component("Blue"));
            }).ToArray();
            // Without RGBW channels, uses the colour-wheel preset whose value equals the channel
            // value, parsed by WPF's ColorConverter and dimmed.
            if (colors.Length == 0)
                colors = Values.Where(v => v.Function == "Color wheel").Select(v => v.ColorPresets.FirstOrDefault(p => p.Value == v.Value))
                    .Where(p => p is not null).Select(p => (Color)ColorConverter.ConvertFromString(p.Color))
                    .Select(c => Color.FromRgb((byte)Math.Round(c.R * intensity), (byte)Math.Round(c.G * intensity), (byte)Math.Round(c.B * intensity))).ToArray();
            // Grey when no colour is found, solid for one, otherwise hard-edged equal bands: two
            // colours give stops at 0 and 0.5, then 0.5 and 1.
            Brush brush = colors.Length == 0 ? new SolidColorBrush(Color.FromRgb(110, 124, 138))
                : colors.Length == 1 ? new SolidColorBrush(colors[0])
                : new LinearGradientBrush(new GradientStopCollection(colors.SelectMany((c, i) => new[] { new GradientStop(c, i / (double)colors.Length), new GradientStop(c, (i + 1) / (double)colors.Length) })))
                { StartPoint = new(0, 0), EndPoint = new(1, 0) };
            brush.Freeze();
            return brush;
        }
    }
    /// <summary>
    /// Converts an sRGB byte to linear light: 0 gives 0, 255 gives 1.
    /// </summary>
    internal static double Linear(byte component)
    {
        var value = component / 255.0;
        return value <= .04045 ? value / 12.92 : Math.Pow((value + .055) / 1.055, 2.4);
    }
    /// <summary>
    /// Keyframes, rules and group channel definitions are copied through their own Copy methods,
    /// and colour presets go into a new list of the same items; selection and preview context are
    /// not carried over.
    /// </summary>
    public DmxTimelineSegment Copy() => new()
    {
        Name = Name, Start = Start, Duration = Duration, Keyframes = Keyframes.Select(k => k.Copy()).ToList(),
        Values = new(Values.Select(v => new DmxTimelineValue { GroupChannelDefinition = v.GroupChannelDefinition?.Copy(), Offset = v.Offset, Name = v.Name, Function = v.Function, Value = v.Value, IsOverride = v.IsOverride, CanInherit = v.CanInherit, ColorPresets = [.. v.ColorPresets], Rules = v.Rules.Select(r => r.Copy()).ToList() }))
    };
}
