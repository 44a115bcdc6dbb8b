/*
 * Converts a fixture track's DMX timeline into segments for a group mode, mapping each group
 * channel to the first mappable source channel that shares its function. When several source
 * channels share a function, the copy is refused unless they agree in override state, value,
 * keyframes and curves, and in effect for profile-effect functions. The records at the end pair
 * library timelines with ids and hold versioned snapshots and current-versus-incoming conflicts.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

public static class DmxGroupTimelineCopy
{
    /// <summary>
    /// Group tracks report nothing; other tracks list each unmappable channel once as its name and
    /// offset, such as "Pan (CH 1)".
    /// </summary>
    public static string[] ExcludedFunctions(DmxTimelineTrack source) => source.IsGroup ? [] : source.Mode.Channels.Where(c => !DmxGroupEvaluation.CanMap(c)).Select(c => $"{c.Name} (CH {c.Offset})").Distinct().ToArray();
    /// <summary>
    /// A segment qualifies only when a mappable channel's value at the same offset is an override.
    /// </summary>
    public static bool HasCopyableValues(DmxTimelineTrack source, DmxTimelineSegment segment) => source.Mode.Channels.Any(c => DmxGroupEvaluation.CanMap(c) && segment.Values.Any(v => v.Offset == c.Offset && v.IsOverride));
    public static List<DmxTimelineSegment> Create(DmxTimelineTrack source)
    {
        // An empty track throws, while a track whose segments have nothing copyable returns an
        // empty list below.
        if (source.Segments.Count == 0) throw new InvalidOperationException(DesktopText.Get("Dmx_GroupCopyEmpty"));
        var sourceSegments = source.Segments.Where(s => HasCopyableValues(source, s)).ToArray();
        if (sourceSegments.Length == 0) return [];
        var mode = DmxGroupEvaluation.CreateMode();
        var mapping = new Dictionary<int, int>();
        foreach (var target in mode.Channels)
        {
            var candidates = source.Mode.Channels.Where(c => c.Function == target.Function && DmxGroupEvaluation.CanMap(c)).ToArray();
            if (candidates.Length == 0) continue;
            var first = candidates[0].Offset;
            // Only the first candidate's definition is copied for profile effects, so differing
            // effects make the copy ambiguous.
            if (DmxGroupEvaluation.IsProfileEffect(target.Function) && candidates.Skip(1).Any(c => !DmxGroupEvaluation.SameEffect(candidates[0], c))) throw new InvalidOperationException(DesktopText.Get("Dmx_GroupCopyAmbiguous"));
            // For every non-first candidate, each copied segment must match the first one; a
            // missing curve counts as Hold from 0 to 1 on both sides.
            foreach (var other in candidates.Skip(1)) foreach (var segment in sourceSegments)
            {
                // Single throws if a segment lacks a value for the offset or holds it twice.
                var a = segment.Values.Single(v => v.Offset == first); var b = segment.Values.Single(v => v.Offset == other.Offset);
                if (a.IsOverride != b.IsOverride) throw new InvalidOperationException(DesktopText.Get("Dmx_GroupCopyAmbiguous"));
                if (!a.IsOverride) continue;
                if (a.Value != b.Value || segment.Keyframes.Any(k => k.Values[first] != k.Values[other.Offset] || (k.Curves.GetValueOrDefault(first) ?? new DmxCurve("Hold", 0, 1)) != (k.Curves.GetValueOrDefault(other.Offset) ?? new DmxCurve("Hold", 0, 1)))) throw new InvalidOperationException(DesktopText.Get("Dmx_GroupCopyAmbiguous"));
            }
            // Maps group offset to source offset, and is read for values, rules, keyframes and
            // curves.
            mapping[target.Offset] = first;
        }
        // Keyframes take unmapped channels from defaults and copy mapped curves with a
        // with-expression under the group offset.
        return sourceSegments.Select(segment => new DmxTimelineSegment
        {
            Name = segment.Name, Start = segment.Start, Duration = segment.Duration,
            Values = new(mode.Channels.Select(c =>
            {
                // An unmapped channel keeps its default and is an override only when its function
                // is "Dimmer".
                var original = mapping.TryGetValue(c.Offset, out var offset) ? segment.Values.Single(v => v.Offset == offset) : null;
                // Copied rules are re-pointed so their condition channel is the group channel's
                // offset.
                return new DmxTimelineValue
                {
                    Offset = c.Offset, Name = c.Name, Function = c.Function,
                    GroupChannelDefinition = original is not null && DmxGroupEvaluation.IsProfileEffect(c.Function) ? source.Mode.Channels.Single(ch => ch.Offset == original.Offset).Copy() : null,
                    Rules = original is null ? [] : source.Mode.Channels.Single(ch => ch.Offset == original.Offset).Rules.Select(r => { var g = r.Copy(); g.ConditionChannel = c.Offset; return g; }).ToList(),
                    Value = original?.Value ?? c.DefaultValue, IsOverride = original?.IsOverride ?? c.Function == "Dimmer", CanInherit = true
                };
            })),
            Keyframes = segment.Keyframes.Select(k => new DmxKeyframe
            {
                Position = k.Position,
                Values = mode.Channels.ToDictionary(c => c.Offset, c => mapping.TryGetValue(c.Offset, out var p) ? k.Values[p] : c.DefaultValue),
                Curves = mapping.Where(m => k.Curves.ContainsKey(m.Value)).ToDictionary(m => m.Key, m => k.Curves[m.Value] with { })
            }).ToList()
        }).ToList();
    }
}
public sealed record DmxLibraryEntry(Guid Id, DmxTimelineDocument Timeline);
public sealed record DmxLibrarySnapshot(int Version, List<DmxLibraryEntry> Timelines, List<DmxProfileDraft> Profiles);
public sealed record DmxTimelineConflict(DmxLibraryEntry Current, DmxLibraryEntry Incoming);
