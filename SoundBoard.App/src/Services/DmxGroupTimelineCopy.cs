/*
 * Converts one DMX timeline track into segments for the generic group mode, so a group can replay
 * what the track's fixture did. Create finds, for each group channel, the source channels with the
 * same function (for strobe, any channel with strobe calibration support) that CanMap allows, and
 * picks the first of them. It does this only when every candidate carries identical overrides,
 * values, keyframes and curves in every segment that has an override; otherwise it throws an
 * ambiguity error. ExcludedFunctions and HasCopyableValues apply the same CanMap test, so the
 * channels they report or count match those Create will use.
 */
using SoundBoard.App.ViewModels;
using System.Collections.ObjectModel;

namespace SoundBoard.App.Services;

public static class DmxGroupTimelineCopy
{
    /// <summary>
    /// Group sources report nothing. For a fixture, each unmappable channel is listed once as its
    /// name plus its offset, for example "Gobo (CH 7)".
    /// </summary>
    public static string[] ExcludedFunctions(DmxTimelineTrack source)
    {
        return source.IsGroup
            ? []
            : source.Mode.Channels.Where(c => !DmxGroupEvaluation.CanMap(c)).Select(c => $"{c.Name} (CH {c.Offset})").Distinct().ToArray();
    }
    /// <summary>
    /// A segment counts only when it has at least one mappable channel marked as an override.
    /// Segments that only inherit values would produce nothing new.
    /// </summary>
    public static bool HasCopyableValues(DmxTimelineTrack source, DmxTimelineSegment segment)
    {
        return source.Mode.Channels.Any(c => DmxGroupEvaluation.CanMap(c) && segment.Values.Any(v => v.Offset == c.Offset && v.IsOverride));
    }
    public static List<DmxTimelineSegment> Create(DmxTimelineTrack source)
    {
        // No segments at all is an error. Segments that exist but hold no copyable override give
        // an empty list instead.
        if (source.Segments.Count == 0)
            throw new InvalidOperationException(DesktopText.Get("Dmx_GroupCopyEmpty"));

        var copyable = source.Segments.Where(s => HasCopyableValues(source, s)).ToArray();
        if (copyable.Length == 0)
            return [];

        var mode = DmxGroupEvaluation.CreateMode();
        // Maps each group channel offset to the source offset that feeds it. Group channels with
        // no candidate stay out of the map and later fall back to their default value.
        var mapping = new Dictionary<int, int>();
        foreach (var target in mode.Channels)
        {
            var candidates = source.Mode.Channels.Where(c => (target.Function == "Strobe" ? DmxStrobeCalibration.Supports(c) : c.Function == target.Function) && DmxGroupEvaluation.CanMap(c)).ToArray();
            if (candidates.Length == 0)
                continue;

            var first = candidates[0].Offset;
            // Strobe values are rescaled through each channel's calibration, and a null
            // calibration counts as Default. Two candidates with different calibrations would give
            // different group values, so the copy is refused.
            if (target.Function == "Strobe" && candidates.Skip(1).Any(c => (c.StrobeCalibration ?? DmxStrobeCalibration.Default) != (candidates[0].StrobeCalibration ?? DmxStrobeCalibration.Default)))
                throw new InvalidOperationException(DesktopText.Get("Dmx_GroupCopyAmbiguous"));

            // Un efecto sintético no es inferible desde un segmento: exigimos que todos los canales
            // candidatos tengan la misma definición exacta de perfil.
            if (DmxGroupEvaluation.IsProfileEffect(target.Function) && candidates.Skip(1).Any(c => !DmxGroupEvaluation.SameEffect(candidates[0], c)))
                throw new InvalidOperationException(DesktopText.Get("Dmx_GroupCopyAmbiguous"));

            // Sólo si todos los canales pueden producir exactamente el mismo valor compartimos una fuente.
            foreach (var other in candidates.Skip(1))
                foreach (var segment in copyable)
                {
                    // Single throws unless the segment holds exactly one value for each offset.
                    var a = segment.Values.Single(v => v.Offset == first);
                    var b = segment.Values.Single(v => v.Offset == other.Offset);
                    // A missing curve counts as Hold(0, 1), so a candidate with an explicit Hold
                    // curve and one with no curve still match. For example, two dimmers that are
                    // both overridden at 200 but have keyframes of 0 and 255 at the same position
                    // are ambiguous.
                    if (a.IsOverride != b.IsOverride || (a.IsOverride && (a.Value != b.Value || segment.Keyframes.Any(k => k.Values[first] != k.Values[other.Offset] || (k.Curves.GetValueOrDefault(first) ?? new DmxCurve("Hold", 0, 1)) != (k.Curves.GetValueOrDefault(other.Offset) ?? new DmxCurve("Hold", 0, 1))))))
                        throw new InvalidOperationException(DesktopText.Get("Dmx_GroupCopyAmbiguous"));
                }
            mapping[target.Offset] = first;
        }

        // Only fixture-to-group strobe values are normalized through the source channel's
        // calibration. Group sources and all other functions copy the raw value.
        int Value(int targetOffset, int sourceOffset, int value) => source.IsGroup || mode.Channels.Single(c => c.Offset == targetOffset).Function != "Strobe"
            ? value
            : (source.Mode.Channels.Single(c => c.Offset == sourceOffset).StrobeCalibration ?? DmxStrobeCalibration.Default).Normalize(value);
        return copyable.Select(segment => new DmxTimelineSegment
        {
            Name = segment.Name, Start = segment.Start, Duration = segment.Duration,
            Values = new ObservableCollection<DmxTimelineValue>(mode.Channels.Select(c =>
            {
                var original = mapping.TryGetValue(c.Offset, out var offset) ? segment.Values.Single(v => v.Offset == offset) : null;
                // An unmapped group channel gets its default value and counts as an override only
                // when it is Dimmer. Copied rules are retargeted to the group channel's offset,
                // and strobe channels take no rules. Only profile effects keep a copy of the
                // source channel definition.
                return new DmxTimelineValue { IsGroupStrobe = c.Function == "Strobe", Offset = c.Offset, Name = c.Name, Function = c.Function, GroupChannelDefinition = original != null && DmxGroupEvaluation.IsProfileEffect(c.Function) ? source.Mode.Channels.Single(ch => ch.Offset == original.Offset).Copy() : null, Rules = original == null || c.Function == "Strobe" ? [] : source.Mode.Channels.Single(ch => ch.Offset == original.Offset).Rules.Select(r => { var copy = r.Copy(); copy.ConditionChannel = c.Offset; return copy; }).ToList(), Value = original == null ? c.DefaultValue : Value(c.Offset, original.Offset, original.Value), IsOverride = original?.IsOverride ?? c.Function == "Dimmer", CanInherit = true };
            })),
            Keyframes = segment.Keyframes.Select(k => new DmxKeyframe { Position = k.Position,
                Values = mode.Channels.ToDictionary(c => c.Offset, c => mapping.TryGetValue(c.Offset, out var a) ? Value(c.Offset, a, k.Values[a]) : c.DefaultValue),
                Curves = mapping.Where(m => k.Curves.ContainsKey(m.Value)).ToDictionary(m => m.Key, m => k.Curves[m.Value] with { }) }).ToList()
        }).ToList();
    }
}
