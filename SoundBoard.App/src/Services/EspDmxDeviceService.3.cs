/*
 * Describes a device timeline and its error codes, uploads a compiled timeline to an ESP DMX
 * device, and compiles a library entry into the sampled points that upload sends. Compile looks up
 * a small cache by entry id and serialized signature. On a miss, CompileCore samples player frames
 * at segment and keyframe edges, inserts points where straight-line interpolation drifts from the
 * real frames, and then drops points that interpolation reproduces. UploadAsync needs the order
 * begin, chunks in ascending offset, then commit, and it sends an abort if any step fails before
 * the commit is checked.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SoundBoard.App.Services;

/// <summary>
/// The device code is both the exception message and Code, for example "unsupported" when a grouped
/// timeline meets a device without group selection.
/// </summary>
public sealed class EspDmxCommandException(string code) : IOException(code)
{
    public string Code { get; } = code;
}

public sealed record EspTimelineEntry(string Id, int Revision, int Bytes, int DurationMs, bool Loop, string Sha256)
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Falls back to Id whenever Name is empty.
    /// </summary>
    public string DisplayName => Name.Length > 0 ? Name : Id;
}
public sealed partial record EspTimelinePayload(string Id, byte[] Bytes)
{
    public string DisplayName { get; init; } = "";
    /// <summary>
    /// Hashes the whole byte array again on every read and returns lowercase hex.
    /// </summary>
    public string Sha256 => Convert.ToHexString(SHA256.HashData(Bytes)).ToLowerInvariant();

    public static EspTimelinePayload Example() => Parse(Encoding.UTF8.GetBytes(
        """{"id":"core-demo","duration_ms":12000,"loop":false,"channels":[1,2,3],"keyframes":[{"at_ms":0,"values":[255,0,0]},{"at_ms":4000,"values":[0,255,0]},{"at_ms":8000,"values":[0,0,255]},{"at_ms":12000,"values":[0,0,0]}]}"""));
    /// <summary>
    /// Accepts only a JSON number that fits in Int32 and lies in the inclusive range [min, max], so
    /// I(e, 1, 512) on 513 or on a string throws invalid_timeline.
    /// </summary>
    internal static int I(JsonElement e, int min, int max) =>
        e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) && v >= min && v <= max
            ? v : throw new InvalidDataException("invalid_timeline");
}

public static class EspTimelineTransfer
{
    public static async Task UploadAsync(IEspDmxDeviceService service, EspDmxDevice device, EspTimelinePayload payload, int baseRevision, EspDmxTransport route, IProgress<int>? progress, CancellationToken token)
    {
        // Checked before any device command, so an unsupported device sees no traffic.
        if (EspTimelineBinary.HasGroups(payload.Bytes) && !device.GroupSelectionSupported)
            throw new EspDmxCommandException("unsupported");
        route = EspDmxDeviceService.ResolveTransport(device, route);
        var transfer = Guid.NewGuid().ToString("N");
        // Set inside the try before timeline_begin, so even a failed begin leads to an abort for
        // this transfer id.
        var begun = false;
        try
        {
            begun = true;
            Task<JsonElement> Command(string cmd, Dictionary<string, object?> fields) =>
                service.TimelineCommandAsync(device, cmd, fields, token, route);
            var ready = await Command("timeline_begin", new()
            {
                ["timeline_id"] = payload.Id,
                ["transfer_id"] = transfer,
                ["sha256"] = payload.Sha256,
                ["bytes"] = payload.Bytes.Length,
                ["base_revision"] = baseRevision,
            });
            // The device's limit is clamped to 2048 over USB and 384 on other routes, so a
            // reported 4096 on a non-USB route gives 384; with no limit reported, 256 is used.
            var chunk = ready.TryGetProperty("max_chunk_bytes", out var limit)
                ? Math.Clamp(limit.GetInt32(), 1, route == EspDmxTransport.Usb ? 2048 : 384) : 256;
            for (var offset = 0; offset < payload.Bytes.Length; offset += chunk)
            {
                // The last chunk may be shorter: 1000 bytes with chunk 384 sends offsets 0, 384
                // and 768, the last one 232 bytes.
                var count = Math.Min(chunk, payload.Bytes.Length - offset);
                var ack = await Command("timeline_chunk", new()
                {
                    ["transfer_id"] = transfer,
                    ["offset"] = offset,
                    ["data"] = Convert.ToHexString(payload.Bytes.AsSpan(offset, count)).ToLowerInvariant(),
                });
                // The device must report at least the end offset of this chunk as received.
                if (ack.GetProperty("received_bytes").GetInt32() < offset + count) throw new IOException("Chunk not acknowledged.");
                // Progress stops at 95 until the commit succeeds; the long math keeps offset*95
                // from overflowing on large payloads.
                progress?.Report((int)((offset + count) * 95L / payload.Bytes.Length));
            }
            var commit = await Command("timeline_commit", new() { ["transfer_id"] = transfer });
            // The commit must move the revision by exactly one from the base the caller gave.
            if (commit.GetProperty("committed_revision").GetInt32() != baseRevision + 1) throw new IOException("Revision mismatch.");
            begun = false;
            progress?.Report(100);
        }
        finally
        {
            if (begun)
            {
                // Uses its own 3-second token, because the caller's token may already be
                // cancelled; abort failures are swallowed so the original exception still
                // propagates.
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                try
                {
                    await service.TimelineCommandAsync(
                        device, "timeline_abort", new Dictionary<string, object?> { ["transfer_id"] = transfer }, cleanup.Token, route);
                }
                catch { }
            }
        }
    }
}

public static class EspLibraryTimelineCompiler
{
    static readonly object cacheGate = new();
    /// <summary>
    /// Maps entry id to the serialized entry it was compiled from and a private copy of the
    /// payload.
    /// </summary>
    static readonly Dictionary<Guid, (string Signature, EspTimelinePayload Payload)> cache = [];

    public static EspTimelinePayload Compile(DmxLibraryEntry entry, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var signature = JsonSerializer.Serialize(entry);
        // A hit needs both the same id and an identical serialization; it returns a fresh byte
        // array so callers cannot change the cached copy.
        lock (cacheGate)
            if (cache.TryGetValue(entry.Id, out var cached) && cached.Signature == signature)
                return cached.Payload with { Bytes = cached.Payload.Bytes.ToArray() };
        var payload = CompileCore(entry, token);
        // Payloads over 32 MiB are never cached; otherwise entries are removed in dictionary
        // enumeration order until fewer than 16 remain and the total stays within 32 MiB.
        lock (cacheGate)
            if (payload.Bytes.Length <= 32 * 1024 * 1024)
            {
                while (cache.Count > 0 && (cache.Count >= 16 || cache.Values.Sum(v => (long)v.Payload.Bytes.Length) + payload.Bytes.Length > 32 * 1024 * 1024))
                    cache.Remove(cache.Keys.First());
                cache[entry.Id] = (signature, payload with { Bytes = payload.Bytes.ToArray() });
            }
        return payload;
    }

    static EspTimelinePayload CompileCore(DmxLibraryEntry entry, CancellationToken token)
    {
        var player = new DmxTimelinePlayer(entry.Timeline);
        // Zero-based channel indices, distinct and sorted: address 10 with offset 1 gives 9.
        var channels = entry.Timeline.Tracks.Where(t => !t.IsGroup)
            .SelectMany(t => t.Mode.Channels.Select(c => t.Address + c.Offset - 1))
            .Distinct().Order().ToArray();
        if (channels.Length is < 1 or > 512) throw new InvalidDataException(DesktopText.Get("DMX_LibraryChannels"));
        // Despite the name this is milliseconds rounded up, so 12.0004 s gives 12001.
        var seconds = Math.Ceiling(player.Duration * 1000);
        if (!double.IsFinite(seconds) || seconds is < 1 or > int.MaxValue) throw new InvalidDataException(DesktopText.Get("DMX_LibraryDuration"));
        var duration = (int)seconds;
        // The first and last millisecond are always sampled.
        var boundaries = new SortedSet<int> { 0, duration - 1 };
        void Mark(double value)
        {
            // Adds ms-1, ms and ms+1 inside [0, duration); with duration 12000, an edge at 12.0 s
            // adds only 11999.
            var ms = (int)Math.Ceiling(value * 1000);
            for (var d = -1; d <= 1; d++)
                if (ms + d >= 0 && ms + d < duration) boundaries.Add(ms + d);
        }
        foreach (var track in entry.Timeline.Tracks)
            foreach (var segment in track.Segments)
            {
                Mark(segment.Start); Mark(segment.Start + segment.Duration);
                foreach (var key in segment.Keyframes) Mark(segment.Start + segment.Duration * key.Position);
            }
        int[] Sample(int ms)
        {
            token.ThrowIfCancellationRequested();
            var frame = player.FrameAt(ms / 1000d);
            return channels.Select(c => (int)frame[c]).ToArray();
        }
        var points = boundaries.Select(ms => (Ms: ms, Values: Sample(ms))).ToList();
        // Pan and Tilt channels, fine ones included, must match interpolation exactly; others may
        // be off by 1.
        var exact = channels.Select(ch => entry.Timeline.Tracks.Any(t => !t.IsGroup && t.Mode.Channels.Any(c =>
            t.Address + c.Offset - 1 == ch && c.Function is "Pan" or "Tilt" or "Pan fine" or "Tilt fine"))).ToArray();
        bool Compatible((int Ms, int[] Values) a, (int Ms, int[] Values) b, int at, int[] values)
        {
            for (var i = 0; i < channels.Length; i++)
            {
                // From (0, 0) to (100, 255) at 50 gives 127.5, rounded to 128, so a sample of 127
                // passes only for a non-exact channel.
                var expected = (int)Math.Round(a.Values[i] + (b.Values[i] - a.Values[i]) * (double)(at - a.Ms) / (b.Ms - a.Ms), MidpointRounding.AwayFromZero);
                if (Math.Abs(expected - values[i]) > (exact[i] ? 0 : 1)) return false;
            }
            return true;
        }
        for (var i = 0; i + 1 < points.Count; i++)
        {
            var a = points[i]; var b = points[i + 1];
            if (a.Values.SequenceEqual(b.Values)) continue;
            var insert = -1;
            // Probes 15 evenly spaced times first, then every millisecond; the first mismatch is
            // inserted and i-- rechecks the new left interval.
            for (var n = 1; n < 16 && insert < 0; n++)
            {
                var candidate = a.Ms + (int)((long)(b.Ms - a.Ms) * n / 16);
                if (candidate > a.Ms && candidate < b.Ms && !Compatible(a, b, candidate, Sample(candidate))) insert = candidate;
            }
            for (var candidate = a.Ms + 1; insert < 0 && candidate < b.Ms; candidate++)
                if (!Compatible(a, b, candidate, Sample(candidate))) insert = candidate;
            if (insert >= 0) { points.Insert(i + 1, (insert, Sample(insert))); i--; }
        }
        // A middle point is dropped only if its neighbours interpolate it and, unless all three
        // match, every millisecond between them; after a removal i stays, so the next point is
        // tested against the same left neighbour.
        for (var i = 1; i + 1 < points.Count;)
        {
            var a = points[i - 1]; var b = points[i + 1];
            var middle = points[i];
            var removable = Compatible(a, b, middle.Ms, middle.Values);
            if (removable && (!a.Values.SequenceEqual(b.Values) || !a.Values.SequenceEqual(middle.Values)))
                for (var candidate = a.Ms + 1; candidate < b.Ms && removable; candidate++)
                    removable = Compatible(a, b, candidate, Sample(candidate));
            if (removable) points.RemoveAt(i);
            else i++;
        }
        // Later tracks overwrite earlier ones on a shared channel; ungrouped tracks map to
        // Guid.Empty.
        var groupMap = new Dictionary<int, Guid>();
        foreach (var track in entry.Timeline.Tracks.Where(t => !t.IsGroup))
        foreach (var channel in track.Mode.Channels)
            groupMap[track.Address + channel.Offset - 1] = track.GroupId ?? Guid.Empty;
        // Group ids line up with channels, and none are sent unless at least one track has a
        // group.
        Guid[]? groups = groupMap.Values.Any(id => id != Guid.Empty) ? channels.Select(c => groupMap[c]).ToArray() : null;
        return EspTimelineBinary.Create(entry.Id.ToString("N"), duration, entry.Timeline.Loop, channels, points, groups) with { DisplayName = entry.Timeline.Name };
    }
}
