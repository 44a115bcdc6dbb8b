/*
 * Turns a DMX library timeline into a compact list of sample points by querying the app-side
 * player at chosen milliseconds. Only the points needed for linear interpolation between them to
 * reproduce every millisecond within tolerance are kept. Results are cached by entry id together
 * with the entry's serialized JSON, so any change to the entry misses the cache. CompileCore
 * collects boundary times, inserts extra samples wherever interpolation fails, prunes redundant
 * points, and passes channels, points and optional group ids to EspTimelineBinary.Create.
 */
using System.IO;
using System.Linq;

namespace SoundBoard.App.Services;

/// <summary>Compiles a library timeline exactly through its app-side player.</summary>
public static class EspLibraryTimelineCompiler
{
    private static readonly object cacheGate = new();
    /// <summary>
    /// Holds at most 16 payloads and 32 MiB of payload bytes in total, guarded by cacheGate.
    /// </summary>
    private static readonly Dictionary<Guid, (string Json, EspTimelinePayload Payload)> cache = [];

    public static EspTimelinePayload Compile(DmxLibraryEntry entry,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var json = System.Text.Json.JsonSerializer.Serialize(entry);
        lock (cacheGate)
            if (cache.TryGetValue(entry.Id, out var hit) && hit.Json == json)
                return hit.Payload with { Bytes = [.. hit.Payload.Bytes] };
        // Compilation runs outside the lock, so two threads may compile the same entry at once;
        // the later store wins.
        var payload = CompileCore(entry, token);
        lock (cacheGate)
            if (payload.Bytes.Length <= 33_554_432)
            {
                // Evicts whichever key the dictionary enumerates first until the new payload fits.
                // Payloads over 32 MiB are returned but never cached.
                while (cache.Count > 0 && (cache.Count >= 16
                    || cache.Values.Sum(v => (long)v.Payload.Bytes.Length) + payload.Bytes.Length > 33_554_432))
                    cache.Remove(cache.Keys.First());
                cache[entry.Id] = (json, payload with { Bytes = [.. payload.Bytes] });
            }
        return payload;
    }

    private static EspTimelinePayload CompileCore(DmxLibraryEntry entry, CancellationToken token)
    {
        var player = new DmxTimelinePlayer(entry.Timeline);
        // Channels are zero-based absolute addresses; for example address 1 with offset 1 gives
        // channel 0. Group tracks carry no channels.
        var channels = entry.Timeline.Tracks.Where(t => !t.IsGroup)
            .SelectMany(t => t.Mode.Channels.Select(c => t.Address + c.Offset - 1))
            .Distinct().Order().ToArray();
        if (channels.Length is < 1 or > 512)
            throw new InvalidDataException(DesktopText.Get("DMX_LibraryChannels"));
        var milliseconds = Math.Ceiling(player.Duration * 1000);
        if (!double.IsFinite(milliseconds) || milliseconds < 1 || milliseconds > 2_147_483_647)
            throw new InvalidDataException(DesktopText.Get("DMX_LibraryDuration"));
        var duration = (int)milliseconds;
        // The first and last milliseconds are always sampled.
        var boundaries = new SortedSet<int> { 0, duration - 1 };
        void Boundary(double seconds)
        {
            // Adds the millisecond before, at and after each event, kept inside [0, duration). For
            // example, 2.5005 s gives 2501, which adds 2500, 2501 and 2502, so a step change is
            // caught on both sides.
            var ms = (int)Math.Ceiling(seconds * 1000);
            for (var b = -1; b <= 1; b++)
                if (ms + b >= 0 && ms + b < duration) boundaries.Add(ms + b);
        }
        int[] Frame(int ms) { token.ThrowIfCancellationRequested(); var f = player.FrameAt(ms / 1000.0); return [.. channels.Select(c => (int)f[c])]; }
        (int At, int[] Values) Sample(int ms) => (ms, Frame(ms));
        foreach (var track in entry.Timeline.Tracks)
            foreach (var segment in track.Segments)
            {
                Boundary(segment.Start);
                Boundary(segment.Start + segment.Duration);
                foreach (var key in segment.Keyframes)
                    Boundary(segment.Start + segment.Duration * key.Position);
                // Strobe segments also get a boundary at every StrobeStepSeconds inside each span
                // between keyframes, so each strobe edge is sampled.
                if (segment.Values.Any(v => v.Function == "Strobe" || v.Rules.Any(r => r.Function == "Strobe")))
                {
                    var local = segment.Keyframes.Select(k => k.Position).Append(0).Append(1).Distinct().Order().ToArray();
                    for (var span = 0; span + 1 < local.Length; span++)
                        for (var k = 1; local[span] * segment.Duration + k * DmxAnimation.StrobeStepSeconds < local[span + 1] * segment.Duration; k++)
                            Boundary(segment.Start + local[span] * segment.Duration + k * DmxAnimation.StrobeStepSeconds);
                }
            }
        var points = boundaries.Select(Sample).ToList();
        // Pan, tilt and calibrated strobe channels must match exactly; other channels may be off
        // by 1.
        var exact = channels.Select(ch => entry.Timeline.Tracks.Any(t => !t.IsGroup && t.Mode.Channels.Any(c =>
            t.Address + c.Offset - 1 == ch && ((c.Function is "Pan" or "Tilt" or "Pan fine" or "Tilt fine")
            || DmxStrobeCalibration.Supports(c))))).ToArray();
        bool LinearEnough((int At, int[] Values) a, (int At, int[] Values) b, int at, int[] values)
        {
            for (var c = 0; c < channels.Length; c++)
            {
                // Rounds away from zero; for example, 0 at 0 ms and 10 at 10 ms give 5 at 5 ms.
                var expected = (int)Math.Round(a.Values[c] + (b.Values[c] - a.Values[c]) * (double)(at - a.At) / (b.At - a.At), MidpointRounding.AwayFromZero);
                if (Math.Abs(expected - values[c]) > (exact[c] ? 0 : 1)) return false;
            }
            return true;
        }
        // Probes 15 evenly spaced times, then every millisecond, and inserts the first failing
        // time. The i-- retests the shortened pair. Intervals only shrink, so the loop ends. Pairs
        // with equal values are skipped.
        for (var i = 0; i + 1 < points.Count; i++)
        {
            var (a, b) = (points[i], points[i + 1]);
            if (a.Values.SequenceEqual(b.Values)) continue;
            var inserted = -1;
            for (var step = 1; step < 16 && inserted < 0; step++)
            {
                var at = a.At + (int)((long)(b.At - a.At) * step / 16);
                if (at > a.At && at < b.At && !LinearEnough(a, b, at, Frame(at)))
                    inserted = at;
            }
            if (inserted < 0)
                for (var at = a.At + 1; at < b.At; at++)
                {
                    if (LinearEnough(a, b, at, Frame(at))) continue;
                    inserted = at;
                    break;
                }
            if (inserted >= 0)
            {
                points.Insert(i + 1, Sample(inserted));
                i--;
            }
        }
        for (var index = 1; index + 1 < points.Count;)
        {
            var (a, b, sample) = (points[index - 1], points[index + 1], points[index]);
            var redundant = LinearEnough(a, b, sample.At, sample.Values);
            // A middle point goes only if the line through its neighbours fits every millisecond
            // between them. When all three values are equal, it goes without that scan.
            if (redundant && (!a.Values.SequenceEqual(b.Values) || !a.Values.SequenceEqual(sample.Values)))
                for (var at = a.At + 1; at < b.At && redundant; at++) redundant = LinearEnough(a, b, at, Frame(at));
            if (redundant) points.RemoveAt(index);
            else index++;
        }
        var groupMap = new Dictionary<int, Guid>();
        foreach (var track in entry.Timeline.Tracks.Where(t => !t.IsGroup))
            foreach (var channel in track.Mode.Channels)
                groupMap[track.Address + channel.Offset - 1] = track.GroupId ?? Guid.Empty;
        // Group ids are sent only if at least one track is grouped.
        var groups = groupMap.Values.Any(id => id != Guid.Empty) ? channels.Select(c => groupMap[c]).ToArray() : null;
        return EspTimelineBinary.Create(entry.Id.ToString("N"), duration, entry.Timeline.Loop, channels, points, groups) with { DisplayName = entry.Timeline.Name };
    }
}
