/*
 * Edits the segments of a DMX timeline track: pasting properties, splitting, resizing, moving,
 * reordering and swapping in a compatible mode. A track's own Segments must fit around its
 * InheritedSegments, and most edits clamp or reject against both lists. Times snap to 0.1,
 * segments stay at least 0.1 long, the timeline ends at 3600, and a 1e-8 tolerance lets touching
 * edges pass as non-overlapping. Bad input usually makes a method return false or null, or do
 * nothing, instead of throwing.
 */
using SoundBoard.App.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoundBoard.App.Services;

public static class DmxTimelineEditing
{
    /// <summary>
    /// True only when the proposed range overlaps an inherited segment that the segment's current
    /// range does not already overlap, so overlaps that already exist are tolerated.
    /// </summary>
    public static bool OverlapsNewInheritedSegment(DmxTimelineTrack track, DmxTimelineSegment segment, double start, double duration) =>
        track.InheritedSegments.Any(s => start < s.Start + s.Duration - 1e-8 && s.Start < start + duration - 1e-8 &&
            (!(segment.Start < s.Start + s.Duration - 1e-8) || !(s.Start < segment.Start + segment.Duration - 1e-8)));

    public static bool PasteProperties(DmxTimelineTrack track, DmxTimelineSegment target,
        DmxTimelineSegment source, DmxModeDraft sourceMode, bool includeDuration) =>
        PasteProperties(new[] { (track, target) }, source, sourceMode, includeDuration);

    public static bool PasteProperties(IEnumerable<(DmxTimelineTrack Track, DmxTimelineSegment Target)> targets,
        DmxTimelineSegment source, DmxModeDraft sourceMode, bool includeDuration)
    {
        // Duplicate track/target pairs are dropped so no target is checked or written twice.
        var pairs = targets.Distinct().ToArray();
        if (pairs.Length == 0) return false;
        var selected = pairs.Select(t => t.Target).ToHashSet();
        // Gives each segment its length after the paste, so two selected neighbours are checked
        // against each other's new lengths.
        double DurationOf(DmxTimelineSegment s) => includeDuration && selected.Contains(s) ? source.Duration : s.Duration;
        foreach (var (track, target) in pairs)
        {
            // All targets are validated before any is changed, so one failing target leaves every
            // segment untouched. The targets need the same channel layout and the same set of
            // value offsets as the source.
            if (!track.Segments.Contains(target) || !HaveCompatibleChannels(track.Mode, sourceMode) ||
                !target.Values.Select(v => v.Offset).Order().SequenceEqual(source.Values.Select(v => v.Offset).Order()))
                return false;
            var duration = DurationOf(target);
            if (!double.IsFinite(duration) || duration < .1 || target.Start + duration > 3600) return false;
            // Example: a target at 0 with a new length of 3 and a neighbour starting at 2 gives 2
            // < 3 - 1e-8, so the paste is rejected.
            if (track.Segments.Any(s => s != target && s.Start < target.Start + duration - 1e-8 &&
                s.Start + DurationOf(s) > target.Start + 1e-8))
                return false;
            if (includeDuration && OverlapsNewInheritedSegment(track, target, target.Start, duration)) return false;
        }
        // Copies are taken only after every target has passed validation.
        var copies = pairs.Select(_ => source.Copy()).ToArray();
        for (var i = 0; i < pairs.Length; i++)
        {
            var target = pairs[i].Target;
            var copy = copies[i];
            target.Name = copy.Name;
            foreach (var value in target.Values)
            {
                // A match exists because the offset sets were compared during validation.
                var match = copy.Values.Single(v => v.Offset == value.Offset);
                value.Value = match.Value;
                value.IsOverride = match.IsOverride;
            }
            target.Keyframes = copy.Keyframes;
            // Start is never changed; Duration changes only when includeDuration is set.
            if (includeDuration) target.Duration = copy.Duration;
        }
        return true;
    }

    public static DmxTimelineSegment? Split(DmxTimelineTrack track, DmxTimelineSegment segment, double time)
    {
        if (!track.Segments.Contains(segment) || !double.IsFinite(time)) return null;
        var originalEnd = segment.Start + segment.Duration;
        // Example: start 2, duration 1, time 2.46 snaps to 2.5, giving two pieces of 0.5. A piece
        // shorter than 0.1 returns null.
        time = Math.Round(time, 1, MidpointRounding.AwayFromZero);
        if (time - segment.Start < .1 - 1e-8 || originalEnd - time < .1 - 1e-8) return null;
        var right = segment.Copy();
        var left = segment.Copy();
        // The split point as a fraction of the old length: 0.5 in the example above.
        var midpoint = (time - segment.Start) / segment.Duration;
        // Both Slice calls receive left, a copy taken before either call, with fraction ranges
        // 0..midpoint for segment and midpoint..1 for right.
        DmxAnimation.Slice(left, segment, 0, midpoint);
        DmxAnimation.Slice(left, right, midpoint, 1);
        right.Start = time;
        right.Duration = Math.Round(originalEnd - time, 6);
        segment.Duration = Math.Round(time - segment.Start, 6);
        // The new right piece goes directly after the original in the collection.
        track.Segments.Insert(track.Segments.IndexOf(segment) + 1, right);
        return right;
    }

    /// <summary>
    /// Channels are compared by position: counts, offsets and functions must match, while names and
    /// other fields may differ.
    /// </summary>
    public static bool HaveCompatibleChannels(DmxModeDraft current, DmxModeDraft incoming) =>
        current.Channels.Count == incoming.Channels.Count &&
        current.Channels.Zip(incoming.Channels).All(pair => pair.First.Offset == pair.Second.Offset &&
            pair.First.Function == pair.Second.Function);

    public static void UpdateCompatibleMode(DmxTimelineTrack track, DmxModeDraft mode)
    {
        if (!HaveCompatibleChannels(track.Mode, mode))
            throw new InvalidOperationException(DesktopText.Get("UI_The_mode_channel_layout_has_db9463c7"));
        // The track keeps its own copy of the mode. Each value is rebuilt from the channel at the
        // same index: Value and IsOverride are kept, and the rest comes from the new mode.
        var snapshot = mode.Copy();
        foreach (var segment in track.Segments)
            segment.Values = new(segment.Values.Select((value, index) => new DmxTimelineValue
            {
                Offset = snapshot.Channels[index].Offset,
                Name = snapshot.Channels[index].Name,
                Function = snapshot.Channels[index].Function,
                Value = value.Value,
                IsOverride = value.IsOverride,
                CanInherit = track.GroupId != null,
                ColorPresets = snapshot.Channels[index].ColorPresets.ToList(),
                Rules = snapshot.Channels[index].Rules.Select(r => r.Copy()).ToList()
            }));
        track.Mode = snapshot;
    }

    public static void Resize(DmxTimelineTrack track, DmxTimelineSegment segment, bool leftEdge, double desiredTime)
    {
        if (!track.Segments.Contains(segment) || !double.IsFinite(desiredTime)) return;
        // Neighbours are found by start order, whatever the order of the collection.
        var own = track.Segments.OrderBy(s => s.Start).ToList();
        var index = own.IndexOf(segment);
        var end = Math.Round(segment.Start + segment.Duration, 6);
        var time = Math.Round(desiredTime, 1, MidpointRounding.AwayFromZero);
        if (leftEdge)
        {
            // The left edge cannot pass the end of the previous own segment or of any inherited
            // segment ending before this one, and the end stays fixed. Example: end 5, previous
            // end 2, drag to 1.23 gives 1.2, clamped to 2, so the duration is 3.
            var min = index == 0 ? 0 : Math.Round(own[index - 1].Start + own[index - 1].Duration, 6);
            min = Math.Max(min, track.InheritedSegments.Where(s => s.Start + s.Duration <= segment.Start + 1e-8)
                .Select(s => Math.Round(s.Start + s.Duration, 6)).DefaultIfEmpty(0).Max());
            segment.Start = Math.Clamp(time, min, Math.Max(min, end - .1));
            segment.Duration = Math.Round(end - segment.Start, 6);
        }
        else
        {
            // The right edge is limited by the next own start, the first inherited start after the
            // end, or 3600. The 0.1 minimum gives way if that limit is closer.
            var max = index + 1 < own.Count ? own[index + 1].Start : 3600.0;
            max = Math.Min(max, track.InheritedSegments.Where(s => s.Start >= end - 1e-8)
                .Select(s => s.Start).DefaultIfEmpty(3600).Min());
            segment.Duration = Math.Round(Math.Clamp(time, Math.Min(max, segment.Start + .1), max) - segment.Start, 6);
        }
    }

    public static int InsertionIndex(DmxTimelineTrack track, DmxTimelineSegment moving, double time)
    {
        var others = track.Segments.Where(s => s != moving).OrderBy(s => s.Start).ToList();
        // Counts the other segments whose midpoint is at or before time. Example: midpoints 1 and
        // 5 with time 3 gives index 1.
        return others.TakeWhile(s => time >= s.Start + s.Duration / 2).Count();
    }

    public static bool FitIntoEmptyGap(DmxTimelineTrack track, DmxTimelineSegment moving, double dropTime, bool reorderCollection = true)
    {
        if (!track.Segments.Contains(moving) || !double.IsFinite(dropTime) || dropTime < 0) return false;
        var ordered = track.Segments.Concat(track.InheritedSegments).OrderBy(s => s.Start).ToList();
        // A drop inside any segment fails, the moving one included. So does open space after the
        // last segment, because no next segment closes the gap.
        if (ordered.Any(s => dropTime >= s.Start && dropTime < s.Start + s.Duration)) return false;
        var next = ordered.FirstOrDefault(s => s.Start > dropTime);
        if (next == null) return false;
        var previousEnd = ordered.Where(s => s.Start + s.Duration <= dropTime)
            .Select(s => s.Start + s.Duration).DefaultIfEmpty(0).Max();
        var available = next.Start - previousEnd;
        if (available < .1 - 1e-8) return false;
        // The segment is stretched or shrunk to fill the whole gap between the previous end and
        // the next start.
        moving.Start = Math.Round(previousEnd, 6);
        moving.Duration = Math.Round(available, 6);
        var sorted = track.Segments.OrderBy(s => s.Start).ToList();
        // Collection order is made to follow start order.
        if (reorderCollection)
            for (var newIndex = 0; newIndex < sorted.Count; newIndex++)
                track.Segments.Move(track.Segments.IndexOf(sorted[newIndex]), newIndex);
        return true;
    }

    public static bool MoveWithoutShifting(DmxTimelineTrack track, DmxTimelineSegment moving,
        double dropTime, double desiredStart, bool reorderCollection = true)
    {
        if (!track.Segments.Contains(moving) || !double.IsFinite(dropTime) || !double.IsFinite(desiredStart) || dropTime < 0) return false;
        // The fallback below applies only when the drop lies after every other segment. It then
        // keeps the duration and starts at the snapped desired time, but no earlier than the last
        // end.
        if (FitIntoEmptyGap(track, moving, dropTime, reorderCollection)) return true;
        var others = track.Segments.Where(s => s != moving).Concat(track.InheritedSegments).OrderBy(s => s.Start).ToList();
        if (others.Any(s => dropTime < s.Start + s.Duration)) return false;
        var previousEnd = others.Select(s => s.Start + s.Duration).DefaultIfEmpty(0).Max();
        var start = Math.Max(previousEnd, Math.Round(desiredStart, 1, MidpointRounding.AwayFromZero));
        if (start + moving.Duration > 3600) return false;
        moving.Start = start;
        var sorted = track.Segments.OrderBy(s => s.Start).ToList();
        if (reorderCollection)
            for (var newIndex = 0; newIndex < sorted.Count; newIndex++)
                track.Segments.Move(track.Segments.IndexOf(sorted[newIndex]), newIndex);
        return true;
    }

    public static void Reorder(DmxTimelineTrack track, DmxTimelineSegment moving, int insertionIndex)
    {
        var ordered = track.Segments.OrderBy(s => s.Start).ToList();
        if (!ordered.Contains(moving)) return;
        // Each position's gap before it is recorded before moving, then reused in the new order.
        // Example: A 0–1 and B 3–4 give gaps 0 and 2; moving B to index 0 puts B at 0 and A at 3.
        var gaps = ordered.Select((s, i) => i == 0 ? s.Start : Math.Max(0, s.Start - ordered[i - 1].Start - ordered[i - 1].Duration)).ToArray();
        ordered.Remove(moving);
        ordered.Insert(Math.Clamp(insertionIndex, 0, ordered.Count), moving);
        var cursor = 0.0;
        for (var i = 0; i < ordered.Count; i++)
        {
            cursor += gaps[i];
            ordered[i].Start = Math.Round(cursor, 6);
            cursor += ordered[i].Duration;
        }
        // Collection order is made to follow the new layout.
        for (var i = 0; i < ordered.Count; i++) track.Segments.Move(track.Segments.IndexOf(ordered[i]), i);
    }

    public static void MoveWithinGap(DmxTimelineTrack track, DmxTimelineSegment moving, double desiredStart)
    {
        if (!double.IsFinite(desiredStart)) return;
        var ordered = track.Segments.OrderBy(s => s.Start).ToList();
        var index = ordered.IndexOf(moving);
        if (index < 0) return;
        var min = index == 0 ? 0 : ordered[index - 1].Start + ordered[index - 1].Duration;
        var max = index == ordered.Count - 1 ? 3600.0 - moving.Duration : ordered[index + 1].Start - moving.Duration;
        // Own neighbours and inherited segments around the current position bound the move. If no
        // room remains, the start stays at min.
        min = Math.Max(min, track.InheritedSegments.Where(s => s.Start + s.Duration <= moving.Start + 1e-8)
            .Select(s => s.Start + s.Duration).DefaultIfEmpty(0).Max());
        max = Math.Min(max, track.InheritedSegments.Where(s => s.Start >= moving.Start + moving.Duration - 1e-8)
            .Select(s => s.Start - moving.Duration).DefaultIfEmpty(max).Min());
        moving.Start = Math.Clamp(Math.Round(desiredStart, 1, MidpointRounding.AwayFromZero), min, Math.Max(min, max));
    }
}
