using System.Text.Json;

namespace SoundBoard.App.Services;

/// <summary>
/// The board's timeline file, little-endian: "MBTL", version 1, flags (1 loop, 2 groups), channel count (u16),
/// duration ms (u32), point count (u32), channels (u16 each), group ids (16 bytes per channel, with flag 2),
/// then per point its time in ms (u32) and one byte per channel, values between points interpolated linearly.
/// </summary>
public static class EspTimelineBinary
{
    private static ReadOnlySpan<byte> Magic => "MBTL"u8;

    public static EspTimelinePayload Create(string id, int durationMs, bool loop, int[] channels, List<(int At, int[] Values)> points, Guid[]? groups)
    {
        if (points.Any(p => p.Values.Length != channels.Length) || groups is not null && groups.Length != channels.Length)
            throw new InvalidDataException("invalid_timeline");
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Magic);
        writer.Write((byte)1);
        writer.Write((byte)((loop ? 1 : 0) | (groups is null ? 0 : 2)));
        writer.Write((ushort)channels.Length);
        writer.Write(durationMs);
        writer.Write(points.Count);
        foreach (var channel in channels) writer.Write((ushort)channel);
        foreach (var group in groups ?? []) writer.Write(group.ToByteArray());
        foreach (var (at, values) in points)
        {
            writer.Write(at);
            foreach (var value in values) writer.Write((byte)value);
        }
        writer.Flush();
        return new(id, stream.ToArray());
    }

    public static bool HasGroups(byte[] bytes) => bytes.Length > 5 && bytes.AsSpan(0, 4).SequenceEqual(Magic) && (bytes[5] & 2) != 0;
}

public sealed partial record EspTimelinePayload
{
    /// <summary>Builds the board file from a JSON timeline: id, duration_ms, loop, channels, keyframes [{at_ms, values}].</summary>
    public static EspTimelinePayload Parse(byte[] json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var duration = Number(root.GetProperty("duration_ms"), 1, int.MaxValue);
        var channels = root.GetProperty("channels").EnumerateArray().Select(c => Number(c, 1, 512)).ToArray();
        var points = root.GetProperty("keyframes").EnumerateArray()
            .Select(k => (Number(k.GetProperty("at_ms"), 0, duration), k.GetProperty("values").EnumerateArray().Select(v => Number(v, 0, 255)).ToArray()))
            .ToList();
        return EspTimelineBinary.Create(root.GetProperty("id").GetString() ?? "", duration, root.GetProperty("loop").GetBoolean(), channels, points, null);
    }
}
