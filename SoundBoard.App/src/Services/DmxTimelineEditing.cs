/*
 * Static editing operations for the segments of a DMX timeline track: pasting properties,
 * splitting, resizing, moving and reordering. A track has its own Segments collection and a
 * separate InheritedSegments list; the move and resize methods treat inherited segments as spans
 * they may not overlap, while Reorder and MoveWithinGap look only at Segments. Times snap to 0.1,
 * are compared with a 1e-8 tolerance and are stored rounded to six decimals; several methods cap
 * the timeline at 3600. Invalid input makes a method return false or null, or do nothing, instead
 * of throwing; UpdateCompatibleMode is the exception.
 */
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

public static class DmxTimelineEditing
{
    /// <summary>
    /// True when the span start..start+duration overlaps an inherited segment that the segment's
    /// current span does not already overlap. Inherited segments that already overlap the segment
    /// are ignored.
    /// </summary>
    public static bool OverlapsNewInheritedSegment(DmxTimelineTrack track, DmxTimelineSegment segment,
        double start, double duration) =>
        track.InheritedSegments.Any(s => start < s.Start + s.Duration - 1e-8
                                         && s.Start < start + duration - 1e-8
                                         && (segment.Start >= s.Start + s.Duration - 1e-8
                                             || s.Start >= segment.Start + segment.Duration - 1e-8));

    public static bool PasteProperties(DmxTimelineTrack track, DmxTimelineSegment target,
        DmxTimelineSegment source, DmxModeDraft sourceMode, bool includeDuration) =>
        PasteProperties([(track, target)], source, sourceMode, includeDuration);

    /// <summary>
    /// Validates every target first and only then writes, so a false result leaves all targets
    /// unchanged. Start is never altered.
    /// </summary>
    public static bool PasteProperties(IEnumerable<(DmxTimelineTrack Track, DmxTimelineSegment Target)> targets,
        DmxTimelineSegment source, DmxModeDraft sourceMode, bool includeDuration)
    {
        // The same track and target pair listed twice is validated and pasted once.
        var normalized = targets.Distinct().ToArray();
        if (normalized.Length == 0) return false;
        // Holds every target, so with includeDuration each target takes source.Duration. The
        // overlap check below also uses it to give neighbours that are being pasted their new
        // length.
        var selected = normalized.Select(t => t.Target).ToHashSet();
        foreach (var (track, target) in normalized)
        {
            // A target must still belong to its track, its track mode must match sourceMode
            // channel for channel, and it must have the same multiset of value offsets as the
            // source.
            if (!track.Segments.Contains(target) || !HaveCompatibleChannels(track.Mode, sourceMode)
                || !target.Values.Select(v => v.Offset).Order().SequenceEqual(source.Values.Select(v => v.Offset).Order()))
                return false;
            var duration = includeDuration && selected.Contains(target) ? source.Duration : target.Duration;
            // Rejects lengths that are not finite or below 0.1, ends past 3600, and any overlap
            // with another segment of the track.
            if (!double.IsFinite(duration) || duration < .1 || target.Start + duration > 3600
                || track.Segments.Any(s => s != target && s.Start < target.Start + duration - 1e-8
                                           && s.Start + (includeDuration && selected.Contains(s) ? source.Duration : s.Duration) > target.Start + 1e-8))
                return false;
            // Inherited segments are checked only when the length changes.
            if (includeDuration && OverlapsNewInheritedSegment(track, target, target.Start, duration))
                return false;
        }

        // Each target gets its own Copy result, so the targets do not share the objects it
        // returns.
        var sources = normalized.Select(_ => source.Copy()).ToArray();
        for (var i = 0; i < normalized.Length; i++)
        {
            var target = normalized[i].Target;
            var copy = sources[i];
            target.Name = copy.Name;
            foreach (var value in target.Values)
            {
                // Values are matched by channel offset, not by position in the list.
                var replacement = copy.Values.Single(v => v.Offset == value.Offset);
                value.Value = replacement.Value;
                value.IsOverride = replacement.IsOverride;
            }
            target.Keyframes = copy.Keyframes;
            if (includeDuration) target.Duration = copy.Duration;
        }
        return true;
    }

    /// <summary>
    /// Returns the new right half, or null when the segment is not on the track, the time is not
    /// finite, or a half would be shorter than 0.1.
    /// </summary>
    public static DmxTimelineSegment? Split(DmxTimelineTrack track, DmxTimelineSegment segment, double time)
    {
        if (!track.Segments.Contains(segment) || !double.IsFinite(time)) return null;
        var end = segment.Start + segment.Duration;
        // The cut snaps to 0.1 and both halves must keep at least 0.1. For example, start 2,
        // duration 4 and time 3.04 give a cut at 3.0, at position 0.25.
        time = Math.Round(time, 1, MidpointRounding.AwayFromZero);
        if (time - segment.Start < .1 - 1e-8 || end - time < .1 - 1e-8) return null;
        var piece = segment.Copy();
        // unsliced keeps the original animation, because the first Slice rewrites segment before
        // piece is taken from it.
        var unsliced = segment.Copy();
        var cutPosition = (time - segment.Start) / segment.Duration;
        DmxAnimation.Slice(unsliced, segment, 0, cutPosition);
        DmxAnimation.Slice(unsliced, piece, cutPosition, 1);
        piece.Start = time; piece.Duration = Math.Round(end - time, 6);
        segment.Duration = Math.Round(time - segment.Start, 6);
        // The right half goes directly after the original in collection order, which may differ
        // from start order.
        track.Segments.Insert(track.Segments.IndexOf(segment) + 1, piece);
        return piece;
    }

    /// <summary>
    /// Channel order matters; names, colour presets and rules are not compared.
    /// </summary>
    public static bool HaveCompatibleChannels(DmxModeDraft current, DmxModeDraft incoming) =>
        current.Channels.Count == incoming.Channels.Count
        && current.Channels.Zip(incoming.Channels).All(pair => pair.First.Offset == pair.Second.Offset && pair.First.Function == pair.Second.Function);

    public static void UpdateCompatibleMode(DmxTimelineTrack track, DmxModeDraft mode)
    {
        if (!HaveCompatibleChannels(track.Mode, mode)) throw new InvalidOperationException(DesktopText.Get("UI_The_mode_channel_layout_has_db9463c7"));
        var snapshot = mode.Copy();
        // Values are rebuilt by position: value i takes its metadata from channel i of the new
        // mode and keeps its own Value and IsOverride.
        foreach (var segment in track.Segments)
            segment.Values = new(segment.Values.Select((value, index) => new DmxTimelineValue
            {
                Offset = snapshot.Channels[index].Offset, Name = snapshot.Channels[index].Name,
                Function = snapshot.Channels[index].Function, Value = value.Value, IsOverride = value.IsOverride,
                CanInherit = track.GroupId != null,
                ColorPresets = snapshot.Channels[index].ColorPresets.ToList(),
                Rules = snapshot.Channels[index].Rules.Select(r => r.Copy()).ToList()
            }));
        // The track ends up holding the copy, not the instance that was passed in.
        track.Mode = snapshot;
    }

    /// <summary>
    /// Moves one edge to desiredTime snapped to 0.1, clamped by neighbouring own segments, by
    /// inherited segments and by 0 or 3600. For example, start 2 and duration 4 with the previous
    /// segment ending at 1.5 and a left-edge time of 0.74: the time becomes 0.7, is clamped to 1.5,
    /// and the duration becomes 4.5.
    /// </summary>
    public static void Resize(DmxTimelineTrack track, DmxTimelineSegment segment, bool leftEdge, double desiredTime)
    {
        if (!track.Segments.Contains(segment) || !double.IsFinite(desiredTime)) return;
        var segments = track.Segments.OrderBy(s => s.Start).ToList();
        var index = segments.IndexOf(segment);
        var end = Math.Round(segment.Start + segment.Duration, 6);
        var time = Math.Round(desiredTime, 1, MidpointRounding.AwayFromZero);
        if (leftEdge)
        {
            var minimum = index == 0 ? 0 : Math.Round(segments[index - 1].Start + segments[index - 1].Duration, 6);
            // Only inherited segments that end at or before the current start limit the left edge.
            minimum = Math.Max(minimum, track.InheritedSegments.Where(s => s.Start + s.Duration <= segment.Start + 1e-8)
                .Select(s => Math.Round(s.Start + s.Duration, 6)).DefaultIfEmpty(0).Max());
            // The start cannot pass end - 0.1, and the right edge stays where it was.
            segment.Start = Math.Clamp(time, minimum, Math.Max(minimum, end - .1));
            segment.Duration = Math.Round(end - segment.Start, 6);
        }
        else
        {
            var maximum = index + 1 < segments.Count ? segments[index+1].Start : 3600;
            maximum = Math.Min(maximum, track.InheritedSegments.Where(s => s.Start >= end - 1e-8).Select(s => s.Start).DefaultIfEmpty(3600).Min());
            // For example, start 2, next segment at 5 and a right-edge time of 7.36: the time
            // becomes 7.4, is clamped to 5, and the duration becomes 3.
            segment.Duration = Math.Round(Math.Clamp(time, Math.Min(maximum, segment.Start + .1), maximum) - segment.Start, 6);
        }
    }

    /// <summary>
    /// Counts the other segments, in start order, whose midpoint lies at or before time. For
    /// example, with [0,2) and [3,7) and time 4, the midpoints are 1 and 5, which gives 1.
    /// </summary>
    public static int InsertionIndex(DmxTimelineTrack track, DmxTimelineSegment moving, double time) =>
        track.Segments.Where(s => s != moving).OrderBy(s => s.Start).TakeWhile(s => time >= s.Start + s.Duration / 2).Count();

    /// <summary>
    /// Stretches moving to fill the whole free gap around dropTime.
    /// </summary>
    public static bool FitIntoEmptyGap(DmxTimelineTrack track, DmxTimelineSegment moving, double dropTime, bool reorderCollection = true)
    {
        if (!track.Segments.Contains(moving) || !double.IsFinite(dropTime) || dropTime < 0) return false;
        // Unlike MoveWithoutShifting, moving itself counts as occupied here.
        var occupied = track.Segments.Concat(track.InheritedSegments).OrderBy(s => s.Start).ToList();
        if (occupied.Any(s => dropTime >= s.Start && dropTime < s.Start + s.Duration)) return false;

        var next = occupied.FirstOrDefault(s => s.Start > dropTime);
        // With nothing after dropTime there is no closed gap, so the drop fails.
        if (next == null) return false;
        var previousEnd = occupied.Where(s => s.Start + s.Duration <= dropTime)
            .Select(s => s.Start + s.Duration).DefaultIfEmpty(0).Max();
        var gap = next.Start - previousEnd;
        if (gap < .1 - 1e-8) return false;

        // For example, with [0,2) and [5,6) occupied and a drop at 3, moving becomes start 2 and
        // duration 3.
        moving.Start = Math.Round(previousEnd, 6);
        moving.Duration = Math.Round(gap, 6);

        var ordered = track.Segments.OrderBy(s => s.Start).ToList();
        if (reorderCollection)
            for (var i = 0; i < ordered.Count; i++) track.Segments.Move(track.Segments.IndexOf(ordered[i]), i);
        return true;
    }

    /// <summary>
    /// moving arrives at its dragged, possibly overlapping, position. The first attempt uses its
    /// original length at dropTime. If that fails, the second attempt uses the dragged length at
    /// the midpoint of the dragged span.
    /// </summary>
    public static void MoveDraggedSegment(DmxTimelineTrack track, DmxTimelineSegment moving,
        double originalStart, double originalDuration, double dropTime, double desiredStart, bool reorderCollection = true)
    {
        var overlappingStart = moving.Start;
        var overlappingDuration = moving.Duration;
        moving.Start = originalStart;
        moving.Duration = originalDuration;
        // MoveWithoutShifting fits moving.Duration, which is why the original length is restored
        // before this call.
        if (MoveWithoutShifting(track, moving, dropTime, desiredStart, reorderCollection)) return;

        moving.Start = overlappingStart;
        moving.Duration = overlappingDuration;
        // If this attempt also fails, moving keeps the dragged start and duration.
        MoveWithoutShifting(track, moving, overlappingStart + overlappingDuration / 2, desiredStart, reorderCollection);
    }

    /// <summary>
    /// Places moving in the free gap containing dropTime without moving any other segment,
    /// shortening it to fit if needed.
    /// </summary>
    public static bool MoveWithoutShifting(DmxTimelineTrack track, DmxTimelineSegment moving,
        double dropTime, double desiredStart, bool reorderCollection = true)
    {
        if (!track.Segments.Contains(moving) || !double.IsFinite(dropTime) || !double.IsFinite(desiredStart) || dropTime < 0) return false;

        var occupied = track.Segments.Where(s => s != moving).Concat(track.InheritedSegments).ToList();
        if (occupied.Any(s => dropTime >= s.Start && dropTime < s.Start + s.Duration)) return false;

        var previousEnd = occupied.Where(s => s.Start + s.Duration <= dropTime)
            .Select(s => s.Start + s.Duration).DefaultIfEmpty(0).Max();
        // With nothing after dropTime, the gap ends at 3600.
        var next = occupied.Where(s => s.Start > dropTime).Select(s => s.Start).DefaultIfEmpty(3600).Min();
        next = Math.Min(3600, next);
        var gap = next - previousEnd;
        if (gap < .1 - 1e-8) return false;

        // For example, in a free gap from 2 to 5 a segment of length 4 becomes length 3 at start
        // 2; a segment of length 1 with desiredStart 4.63 snaps to 4.6 and is clamped to 4.
        var duration = Math.Min(moving.Duration, gap);
        var maximumStart = next - duration;
        var start = Math.Clamp(Math.Round(desiredStart, 1, MidpointRounding.AwayFromZero), previousEnd, Math.Max(previousEnd, maximumStart));
        moving.Start = start;
        moving.Duration = duration;

        var ordered = track.Segments.OrderBy(s => s.Start).ToList();
        if (reorderCollection)
            for (var i = 0; i < ordered.Count; i++) track.Segments.Move(track.Segments.IndexOf(ordered[i]), i);
        return true;
    }

    /// <summary>
    /// The free space before each position stays at that position, and the segments are laid out
    /// again in the new order. For example, with [0,2) and [3,4), moving the second segment to
    /// index 0 gives [0,1) and [2,4).
    /// </summary>
    public static void Reorder(DmxTimelineTrack track, DmxTimelineSegment moving, int insertionIndex)
    {
        var ordered = track.Segments.OrderBy(s => s.Start).ToList();
        if (!ordered.Contains(moving)) return;
        // gaps[i] is the free space before the i-th segment; an overlap counts as 0.
        var gaps = ordered.Select((s, i) => i == 0 ? s.Start : Math.Max(0, s.Start - ordered[i-1].Start - ordered[i-1].Duration)).ToArray();
        ordered.Remove(moving);
        // The index refers to the list without moving, as InsertionIndex does.
        ordered.Insert(Math.Clamp(insertionIndex, 0, ordered.Count), moving);
        var cursor = 0.0;
        for (var i=0;i<ordered.Count;i++) { cursor += gaps[i]; ordered[i].Start = Math.Round(cursor,6); cursor += ordered[i].Duration; }
        for (var i=0;i<ordered.Count;i++) track.Segments.Move(track.Segments.IndexOf(ordered[i]), i);
    }

    /// <summary>
    /// Shifts moving only between its neighbours, so start order and collection order stay the same
    /// and the collection is not reordered.
    /// </summary>
    public static void MoveWithinGap(DmxTimelineTrack track, DmxTimelineSegment moving, double desiredStart)
    {
        if (!double.IsFinite(desiredStart)) return;
        var ordered = track.Segments.OrderBy(s => s.Start).ToList();
        var index = ordered.IndexOf(moving);
        if (index < 0) return;
        var minimum = index == 0 ? 0 : ordered[index-1].Start + ordered[index-1].Duration;
        // The last segment has no upper bound here, not even 3600.
        var maximum = index == ordered.Count - 1 ? double.MaxValue : ordered[index+1].Start - moving.Duration;
        moving.Start = Math.Clamp(Math.Round(desiredStart,1,MidpointRounding.AwayFromZero), minimum, Math.Max(minimum, maximum));
    }
}
