/*
 * Reads the device's whole timeline archive by issuing timeline_list repeatedly and following
 * next_offset until it reaches zero. All pages are merged into one JSON element shaped like a
 * single finished reply. Streaming and RequiredBytes then read fields of such a reply, to report
 * the streaming flag and to estimate the storage a set of payloads would take.
 */
using System.IO;
using System.Text.Json;

namespace SoundBoard.App.Services;

/// <summary>Complete generation-verified archive enumeration.</summary>
public static class EspTimelineArchive
{
    public static async Task<JsonElement> ReadAsync(
        IEspDmxDeviceService service,
        EspDmxDevice device,
        EspDmxTransport route,
        CancellationToken token)
    {
        var first = await service.TimelineCommandAsync(device, "timeline_list", null, token, route);
        // A reply with no next_offset field, or with zero in it, already holds everything and is
        // returned unchanged.
        if (!first.TryGetProperty("next_offset", out var nextProperty) || nextProperty.GetInt32() == 0)
        {
            return first;
        }
        // Rows are cloned so they stay valid after the reply elements they came from.
        var rows = first.GetProperty("timelines").EnumerateArray()
            .Select(element => element.Clone()).ToList();
        int offset = nextProperty.GetInt32();
        while (offset > 0)
        {
            var arguments = new Dictionary<string, object?> { ["offset"] = offset };
            // The generation from the first reply is sent with every later page request, so all
            // pages ask for the same archive generation.
            if (first.TryGetProperty("archive_generation", out var generation))
            {
                arguments["archive_generation"] = generation.GetUInt32();
            }
            var page = await service.TimelineCommandAsync(device, "timeline_list", arguments, token, route);
            rows.AddRange(page.GetProperty("timelines").EnumerateArray().Select(element => element.Clone()));
            var next = page.GetProperty("next_offset").GetInt32();
            // Offsets must strictly increase, because a page that points back or stands still
            // would make this loop run forever.
            if (next != 0 && next <= offset) throw new IOException("Invalid archive pagination.");
            offset = next;
        }
        // The first reply's fields are kept, with timelines replaced by every gathered row and
        // next_offset forced to zero.
        var result = first.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value.Clone());
        result["timelines"] = rows;
        result["next_offset"] = 0;
        return JsonSerializer.SerializeToElement(result);
    }

    /// <summary>
    /// Only a literal JSON true counts, so a missing field or any other value reads as false.
    /// </summary>
    public static bool Streaming(JsonElement archive) =>
        archive.TryGetProperty("streaming_archive", out var value) &&
        value.ValueKind == JsonValueKind.True;

    public static long RequiredBytes(JsonElement archive, IEnumerable<EspTimelinePayload> payloads)
    {
        var unit = archive.GetProperty("allocation_unit").GetInt64();
        var overhead = archive.GetProperty("file_overhead").GetInt64();
        if (unit <= 0 || overhead < 0) throw new InvalidDataException("Invalid storage geometry.");
        var files = payloads.ToArray();
        // Each payload plus file_overhead is rounded up to whole allocation units, and the larger
        // of reserve_bytes and 32 bytes per file (also rounded up) is added. For example, unit
        // 4096, overhead 64 and payloads of 5000 and 100 bytes give 8192 + 4096 + max(reserve,
        // 4096). Overflow raises OverflowException.
        return checked(files.Sum(p =>
            (p.Bytes.Length + overhead + unit - 1) / unit * unit) +
            Math.Max(archive.GetProperty("reserve_bytes").GetInt64(),
                (files.Length * 32L + unit - 1) / unit * unit));
    }
}
