/*
 * Defines records for DMX timelines and firmware catalogs, and uploads a timeline to a device.
 * UploadAsync runs a begin, chunk and commit exchange through TimelineCommandAsync. The payload
 * bytes go as lowercase hex chunks, and each chunk's acknowledgement is checked. If commit does
 * not succeed, an abort is sent in the finally block. The payload's Sha256 is sent in the begin
 * request. Number checks that a JSON integer lies in a given range.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SoundBoard.App.Services;

public sealed class EspDmxCommandException : IOException
{
    /// <summary>
    /// The code string is both the exception message and Code.
    /// </summary>
    public EspDmxCommandException(string code) : base(code) => Code = code;
    public string Code { get; }
}

public sealed record EspTimelineEntry(string Id, int Revision, int Bytes, int DurationMs, bool Loop, string Sha256)
{
    public string Name { get; init; } = "";
    public string DisplayName => Name.Length > 0 ? Name : Id;
}

public sealed partial record EspTimelinePayload(string Id, byte[] Bytes)
{
    public string DisplayName { get; init; } = "";
    /// <summary>
    /// Recomputed on every access from the current Bytes.
    /// </summary>
    public string Sha256 => Convert.ToHexString(SHA256.HashData(Bytes)).ToLowerInvariant();

    public static EspTimelinePayload Example() => Parse(Encoding.UTF8.GetBytes("""{"id":"core-demo","duration_ms":12000,"loop":false,"channels":[1,2,3],"keyframes":[{"at_ms":0,"values":[255,0,0]},{"at_ms":4000,"values":[0,255,0]},{"at_ms":8000,"values":[0,0,255]},{"at_ms":12000,"values":[0,0,0]}]}"""));

    /// <summary>
    /// Returns the value only if it is a JSON number that fits an int within the inclusive range
    /// [min, max]; otherwise it throws with "invalid_timeline".
    /// </summary>
    internal static int Number(JsonElement e, int min, int max) =>
        e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) && v >= min && v <= max
            ? v : throw new InvalidDataException("invalid_timeline");
}

public static class EspTimelineTransfer
{
    public static async Task UploadAsync(IEspDmxDeviceService service, EspDmxDevice device, EspTimelinePayload payload, int baseRevision, EspDmxTransport route, IProgress<int>? progress, CancellationToken token)
    {
        // Grouped payloads are rejected before any command is sent if the device lacks group
        // selection.
        if (EspTimelineBinary.HasGroups(payload.Bytes) && !device.GroupSelectionSupported) throw new EspDmxCommandException("unsupported");
        route = EspDmxDeviceService.ResolveTransport(device, route);
        string transfer = Guid.NewGuid().ToString("N");
        bool begun = false;
        try
        {
            // Set before begin, so even a failed begin sends an abort.
            begun = true;
            var begin = await Command("timeline_begin", new Dictionary<string, object?> { ["timeline_id"] = payload.Id, ["transfer_id"] = transfer, ["sha256"] = payload.Sha256, ["bytes"] = payload.Bytes.Length, ["base_revision"] = baseRevision });
            // The device's limit is clamped to 1..2048 over USB or 1..384 otherwise; without the
            // field, 256 is used.
            int chunk = begin.TryGetProperty("max_chunk_bytes", out var c) ? Math.Clamp(c.GetInt32(), 1, route == EspDmxTransport.Usb ? 2048 : 384) : 256;
            for (int offset = 0; offset < payload.Bytes.Length; offset += chunk)
            {
                int count = Math.Min(chunk, payload.Bytes.Length - offset);
                var ack = await Command("timeline_chunk", new() { ["transfer_id"] = transfer, ["offset"] = offset, ["data"] = Convert.ToHexString(payload.Bytes.AsSpan(offset, count)).ToLowerInvariant() });
                if (ack.GetProperty("received_bytes").GetInt32() < offset + count) throw new IOException("Chunk not acknowledged.");
                // Scaled to 0..95 in long arithmetic, leaving 100 for after commit; 512 of 1024
                // bytes reports 47.
                progress?.Report((int)(((long)offset + count) * 95 / payload.Bytes.Length));
            }
            var commit = await Command("timeline_commit", new() { ["transfer_id"] = transfer });
            // Commit must raise the revision by exactly one from baseRevision.
            if (commit.GetProperty("committed_revision").GetInt32() != baseRevision + 1) throw new IOException("Revision mismatch.");
            begun = false;
            progress?.Report(100);
            Task<JsonElement> Command(string cmd, Dictionary<string, object?> fields) => service.TimelineCommandAsync(device, cmd, fields, token, route);
        }
        finally
        {
            if (begun)
            {
                // The abort gets its own 3-second token, since the caller's token may already be
                // cancelled; any abort failure is ignored.
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                try { await service.TimelineCommandAsync(device, "timeline_abort", new() { ["transfer_id"] = transfer }, cleanup.Token, route); }
                catch { }
            }
        }
    }
}

public sealed record EspFirmwareFile(string Name, int Size, string Sha256);
public sealed record EspFirmwareRelease(string Hardware, string Version, string Chip, string Layout, EspFirmwareFile[] Files);
public sealed record EspFirmwareCatalog(int Schema, EspFirmwareRelease[] Releases, EspFirmwareRelease[]? PreviousReleases = null);
