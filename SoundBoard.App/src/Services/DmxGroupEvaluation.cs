/*
 * Computes each channel value of one fixture at a point in time by merging a shared group track
 * with the fixture's own track. Group values are keyed by function name and translated onto the
 * fixture's channels through strobe calibration, the nearest color-wheel preset and dimmer
 * scaling. The fixture's own overridden values then replace them by offset.
 */
using System.Text.Json;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;
public static class DmxGroupEvaluation {
    public static readonly string[] Functions = [
        "Dimmer", "Red", "Green", "Blue", "White", "Amber", "UV", "Pan",
        "Pan fine", "Tilt", "Tilt fine", "Focus", "Zoom", "Strobe", "Prism",
        "Prism rotation", "Gobo", "Shutter"];
    /// <summary>
    /// Functions that may still be mapped when they carry rules, as long as every rule tests the
    /// channel itself.
    /// </summary>
    public static bool IsProfileEffect(string? function) => function is "Prism" or "Prism rotation" or "Gobo" or "Shutter";

    /// <summary>
    /// &amp;&amp; binds tighter than ||. Any strobe-calibrated channel qualifies. Otherwise the
    /// function must be listed, and the channel must have no rules or be a profile effect whose
    /// rules test only its own offset.
    /// </summary>
    public static bool CanMap(DmxChannelDraft channel) => DmxStrobeCalibration.Supports(channel)
        || Functions.Contains(channel.Function) && (channel.Rules.Count == 0 || IsProfileEffect(channel.Function)
            && channel.Rules.All(r => r.ConditionChannel == channel.Offset));

    public static bool SameEffect(DmxChannelDraft a, DmxChannelDraft b) {
        static DmxChannelDraft Normalize(DmxChannelDraft channel) {
            var copy = channel.Copy();
            // Name, offset and rule condition channels are blanked so identical effects at
            // different offsets compare equal.
            copy.Name = ""; copy.Offset = 1;
            foreach (var rule in copy.Rules) rule.ConditionChannel = 1;
            return copy;
        }
        return JsonSerializer.Serialize(Normalize(a)) == JsonSerializer.Serialize(Normalize(b));
    }

    public static DmxModeDraft CreateMode() {
        var mode = new DmxModeDraft { Name = "DMX Group" };
        // Dimmer defaults to full so a new group isn't dark until its dimmer is set.
        foreach (var f in Functions) mode.Channels.Add(new DmxChannelDraft { Offset = mode.Channels.Count + 1, Name = f, Function = f, DefaultValue = f == "Dimmer" ? 255 : 0 });
        return mode;
    }

    public static Dictionary<int, int> Evaluate(DmxTimelineTrack fixture, DmxTimelineTrack? group, double seconds,
        DmxTimelineSegment? ownPreview = null, DmxTimelineSegment? groupPreview = null) {
        var own = ownPreview ?? fixture.Segments.FirstOrDefault(s => seconds >= s.Start && seconds < s.Start + s.Duration);
        var shared = groupPreview ?? group?.Segments.FirstOrDefault(s => seconds >= s.Start && seconds < s.Start + s.Duration);
        // Without a covering group segment, every channel stays 0 rather than its default.
        var result = fixture.Mode.Channels.ToDictionary(c => c.Offset, _ => 0);
        if (shared != null) {
            // A preview supplies raw stored values; otherwise the animation is sampled at the
            // fraction through the segment, e.g. at 3 s a segment starting at 1 s and lasting 4 s
            // gives 0.5.
            var groupValues = groupPreview == null ? DmxAnimation.Evaluate(shared, (seconds - shared.Start) / shared.Duration, true) : shared.Values.ToDictionary(v => v.Offset, v => v.Value);
            // Only overridden group channels are forwarded; duplicate functions make ToDictionary
            // throw.
            var point = shared.Values.Where(v => v.IsOverride).ToDictionary(v => v.Function, v => groupValues[v.Offset]);
            foreach (var channel in fixture.Mode.Channels) {
                result[channel.Offset] = channel.DefaultValue;
                if (DmxStrobeCalibration.Supports(channel) && point.TryGetValue("Strobe", out var groupValue))
                    result[channel.Offset] = (channel.StrobeCalibration ?? DmxStrobeCalibration.Default).Map(groupValue); else {
                    if (CanMap(channel) && point.TryGetValue(channel.Function, out var value)) {
                        var definition = shared.Values.First(v => v.Function == channel.Function).GroupChannelDefinition;
                        // The group value is copied only if the stored group channel definition
                        // matches this channel's effect, or, when no definition is stored, if the
                        // channel has no rules.
                        if (definition == null ? channel.Rules.Count == 0 : SameEffect(definition, channel)) result[channel.Offset] = value;
                    }
                    // White is added to each component and capped: Red 200 with White 100 gives
                    // 255, 100, 100, and the preset with the smallest squared RGB distance wins.
                    if (channel.Rules.Count == 0 && channel.Function == "Color wheel" && channel.ColorPresets.Count > 0 && new[] { "Red", "Green", "Blue", "White" }.Any(point.ContainsKey)) {
                        var white = point.GetValueOrDefault("White");
                        var r = Math.Min(255, point.GetValueOrDefault("Red") + white);
                        var g = Math.Min(255, point.GetValueOrDefault("Green") + white);
                        var b = Math.Min(255, point.GetValueOrDefault("Blue") + white);
                        if (r + g + b > 0) result[channel.Offset] = channel.ColorPresets.OrderBy(p => {
                            var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(p.Color);
                            return Math.Pow(c.R - r, 2) + Math.Pow(c.G - g, 2) + Math.Pow(c.B - b, 2);
                        }).First().Value;
                    }
                    // Fixtures without their own Dimmer use the group dimmer as scaling: 200 at
                    // dimmer 128 becomes round(200·128/255) = 100.
                    if (channel.Function is "Red" or "Green" or "Blue" or "White" or "Amber" or "UV"
                        && !fixture.Mode.Channels.Any(c => c.Function == "Dimmer") && point.TryGetValue("Dimmer", out var dimmer))
                        result[channel.Offset] = (int)Math.Round(result[channel.Offset] * dimmer / 255d);
                }
            }
        }
        if (own != null) {
            var owned = ownPreview == null ? DmxAnimation.Evaluate(own, (seconds - own.Start) / own.Duration, true) : own.Values.ToDictionary(v => v.Offset, v => v.Value);
            // The fixture's own overrides win over anything the group set.
            foreach (var value in own.Values.Where(v => v.IsOverride)) result[value.Offset] = owned[value.Offset];
        }
        return result;
    }
}
