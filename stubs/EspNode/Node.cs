// Stand-in for an ESP32 DMX board ("mediaboard-dmx" protocol 1): the UDP JSON protocol on port 6455 and, through
// UsbLink, the USB JSON-lines protocol. Timelines, show groups, the player and the battery log live in memory.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EspNode;

public sealed class Node : IDisposable
{
    public const int Port = 6455;
    private const int Capacity = 1 << 20;
    private sealed record Stored(int Revision, byte[] Bytes, int DurationMs, bool Loop, Guid[] Groups);
    private sealed record Upload(string Transfer, string Id, int BaseRevision, string Sha256, int Bytes, MemoryStream Data);
    private sealed class Refused(string code) : Exception(code);

    private readonly UdpClient udp;
    private readonly string address;
    private readonly CancellationTokenSource stop = new();
    private readonly object gate = new();
    private readonly long started = Environment.TickCount64;
    private readonly string bootId = Guid.NewGuid().ToString("N")[..8];
    private readonly Dictionary<string, Stored> timelines = [];
    private Upload? upload;
    private uint generation = 1;
    private int groupsRevision;
    private bool allGroups = true, includeFree = true;
    private HashSet<Guid> enabledGroups = [];
    private (string Transfer, int BaseRevision, bool All, bool Free, int Count, List<Guid> Ids)? groupUpload;
    private string activeId = "", state = "idle", session = "";
    private int activeRevision;
    private bool playing, loop;
    private double anchorAt, anchorPosition, rate = 1;
    private long? ledStarted;
    private string batterySession = "";
    private bool batteryActive;
    private readonly List<long[]> batteryRows = [];

    public string DeviceId { get; init; } = "a1b2c3d4e5f6";
    public int Number { get; set; } = 1;
    public string Name { get; set; } = "Stand-in board";
    public string Ssid { get; set; } = "loopback";
    public string Firmware { get; init; } = "mediaboard-dmx-probe-0.9.4";
    public int PageSize { get; init; } = 4;
    public int MaxChunkBytes { get; init; } = 200;

    public Node(IPAddress address)
    {
        this.address = address.ToString();
        udp = new UdpClient(new IPEndPoint(address, Port));
        _ = Task.Run(ReceiveAsync);
    }

    private double Clock => Environment.TickCount64 - started;

    private async Task ReceiveAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var received = await udp.ReceiveAsync(stop.Token);
                if (Handle(JsonNode.Parse(received.Buffer) as JsonObject) is { } reply)
                    await udp.SendAsync(JsonSerializer.SerializeToUtf8Bytes(reply), received.RemoteEndPoint, stop.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (JsonException) { }
            catch (SocketException) { }
        }
    }

    /// <summary>Answers one request ("command" or "cmd"); null for requests meant for another board.</summary>
    public JsonObject? Handle(JsonObject? request)
    {
        if (request is null || (request["cmd"] ?? request["command"]) is not JsonValue name || !name.TryGetValue<string>(out var command)) return null;
        if (request["device_id"] is { } id && (string?)id != DeviceId) return null;
        lock (gate)
        {
            var reply = new JsonObject();
            try
            {
                Run(command, request, reply);
                reply["ok"] = true;
            }
            catch (Exception e) when (e is Refused or KeyNotFoundException or InvalidOperationException or FormatException or NullReferenceException)
            {
                reply.Clear();
                reply["ok"] = false;
                reply["error"] = e is Refused ? e.Message : "invalid_request";
            }
            Identity(reply);
            reply["command"] = command;
            foreach (var key in new[] { "nonce", "request_id" })
                if (request[key] is { } value) reply[key] = value.DeepClone();
            return reply;
        }
    }

    private void Identity(JsonObject reply)
    {
        var led = ledStarted is { } at && Environment.TickCount64 - at < 12000;
        foreach (var (key, value) in new (string, JsonNode?)[]
        {
            ("protocol", "mediaboard-dmx"), ("protocol_version", 1), ("device_id", DeviceId), ("number", Number), ("name", Name),
            ("ssid", Ssid), ("firmware", Firmware), ("wifi_connected", true), ("wifi_ip", address), ("wifi_state", "connected"),
            ("wifi_rssi_dbm", -50), ("boot_reason", "power_on"), ("timeline_archive_supported", true), ("group_selection_supported", true),
            ("battery_log_supported", true), ("led_diagnostic_supported", true), ("led_diagnostic_running", led),
            ("led_diagnostic_position_ms", led ? (int)(Environment.TickCount64 - ledStarted!.Value) : 0), ("led_diagnostic_duration_ms", 12000),
            ("led_error", ""),
        })
            reply.TryAdd(key, value);
    }

    private double Position()
    {
        var duration = timelines.TryGetValue(activeId, out var t) ? t.DurationMs : 0;
        var position = anchorPosition + (playing ? Math.Max(0, Clock - anchorAt) * rate : 0);
        return duration == 0 ? 0 : loop ? position % duration : Math.Min(duration, position);
    }

    private void Player(JsonObject reply)
    {
        reply["player_state"] = state;
        reply["timeline_id"] = activeId;
        reply["timeline_revision"] = activeRevision;
        reply["position_ms"] = (long)Position();
        reply["duration_ms"] = timelines.TryGetValue(activeId, out var t) ? t.DurationMs : 0;
        reply["upload_state"] = upload is null ? "idle" : "receiving";
        reply["received_bytes"] = upload?.Data.Length ?? 0;
        reply["expected_bytes"] = upload?.Bytes ?? 0;
        reply["storage_error"] = "";
    }

    private void Anchor(double at, double position, bool play, string stopped = "stopped")
    {
        anchorAt = at;
        anchorPosition = position;
        playing = play;
        state = play ? "playing" : stopped;
    }

    private void Select(string id, int revision)
    {
        if (!timelines.TryGetValue(id, out var timeline)) throw new Refused("not_found");
        if (timeline.Revision != revision) throw new Refused("revision_conflict");
        (activeId, activeRevision) = (id, revision);
        Anchor(Clock, 0, false);
    }

    private static int Int(JsonObject r, string key) => (int)r[key]!;
    private static string Text(JsonObject r, string key) => (string?)r[key] ?? throw new Refused("invalid_request");

    private void Run(string command, JsonObject r, JsonObject reply)
    {
        switch (command)
        {
            case "discover" or "status":
                break;
            case "configure":
                Number = Int(r, "number");
                Name = Text(r, "name");
                if (r["ssid"] is not null) Ssid = Text(r, "ssid");
                break;
            case "led_test_start" or "led_test_stop":
                ledStarted = command == "led_test_start" ? Environment.TickCount64 : null;
                break;
            case "timeline_begin":
                if (upload is not null) throw new Refused("upload_busy");
                var id = Text(r, "timeline_id");
                if ((timelines.TryGetValue(id, out var old) ? old.Revision : 0) != Int(r, "base_revision")) throw new Refused("revision_conflict");
                if (timelines.Values.Sum(t => t.Bytes.Length) + Int(r, "bytes") > Capacity) throw new Refused("archive_full");
                upload = new(Text(r, "transfer_id"), id, Int(r, "base_revision"), Text(r, "sha256"), Int(r, "bytes"), new());
                reply["max_chunk_bytes"] = MaxChunkBytes;
                break;
            case "timeline_chunk":
                var current = upload is not null && upload.Transfer == Text(r, "transfer_id") ? upload : throw new Refused("unknown_transfer");
                if (Int(r, "offset") != current.Data.Length) throw new Refused("invalid_offset");
                current.Data.Write(Convert.FromHexString(Text(r, "data")));
                reply["received_bytes"] = current.Data.Length;
                break;
            case "timeline_commit":
                var done = upload is not null && upload.Transfer == Text(r, "transfer_id") ? upload : throw new Refused("unknown_transfer");
                upload = null;
                var bytes = done.Data.ToArray();
                if (bytes.Length != done.Bytes || Convert.ToHexStringLower(SHA256.HashData(bytes)) != done.Sha256) throw new Refused("checksum_mismatch");
                timelines[done.Id] = Read(bytes, done.BaseRevision + 1);
                generation++;
                reply["committed_revision"] = done.BaseRevision + 1;
                break;
            case "timeline_abort":
                if (upload?.Transfer == Text(r, "transfer_id")) upload = null;
                break;
            case "timeline_list":
                if (r["archive_generation"] is { } asked && (uint)asked != generation) throw new Refused("revision_conflict");
                var offset = r["offset"] is null ? 0 : Int(r, "offset");
                var page = timelines.OrderBy(t => t.Key).Skip(offset).Take(PageSize).ToArray();
                reply["timelines"] = new JsonArray([.. page.Select(t => (JsonNode)new JsonObject
                {
                    ["id"] = t.Key, ["revision"] = t.Value.Revision, ["bytes"] = t.Value.Bytes.Length, ["duration_ms"] = t.Value.DurationMs,
                    ["loop"] = t.Value.Loop, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(t.Value.Bytes)),
                })]);
                reply["next_offset"] = offset + page.Length < timelines.Count ? offset + page.Length : 0;
                reply["archive_generation"] = generation;
                var used = timelines.Values.Sum(t => t.Bytes.Length);
                reply["streaming_archive"] = true;
                reply["used_bytes"] = used;
                reply["capacity_bytes"] = Capacity;
                reply["free_bytes"] = Capacity - used;
                reply["allocation_unit"] = 4096;
                reply["file_overhead"] = 64;
                reply["reserve_bytes"] = 8192;
                break;
            case "timeline_delete":
                var deleted = Text(r, "timeline_id");
                if (deleted == activeId) throw new Refused("timeline_in_use");
                if (!timelines.TryGetValue(deleted, out var gone) || gone.Revision != Int(r, "revision")) throw new Refused("revision_conflict");
                timelines.Remove(deleted);
                generation++;
                break;
            case "player_status":
                break;
            case "player_select":
                if (playing) throw new Refused("stop_before_select");
                Select(Text(r, "timeline_id"), Int(r, "revision"));
                break;
            case "player_play":
                if (activeId.Length == 0) throw new Refused("no_timeline");
                Anchor(Clock, Position(), true);
                break;
            case "player_pause":
                Anchor(Clock, Position(), false, "paused");
                break;
            case "player_stop":
                Anchor(Clock, 0, false);
                break;
            case "player_clear":
                if (playing) throw new Refused("timeline_in_use");
                activeId = "";
                activeRevision = 0;
                Anchor(Clock, 0, false, "idle");
                break;
            case "player_clock":
                reply["device_ms"] = Clock;
                reply["boot_id"] = bootId;
                reply["epoch"] = 1;
                reply["session_id"] = session;
                reply["rate_supported"] = true;
                break;
            case "player_prepare":
                if (Int(r, "epoch") != 1) throw new Refused("clock_changed");
                playing = false;
                Select(Text(r, "timeline_id"), Int(r, "revision"));
                session = Text(r, "session_id");
                loop = (bool)r["loop"]!;
                break;
            case "player_start" or "player_sync":
                if (session.Length == 0 || session != Text(r, "session_id")) throw new Refused("session_lost");
                rate = r["rate"] is null ? 1 : (double)r["rate"]!;
                Anchor((double)r["at_ms"]!, (double)r["position_ms"]!, (bool)r["playing"]!, "paused");
                break;
            case "player_stop_session":
                if (session == Text(r, "session_id")) { session = ""; loop = false; Anchor(Clock, 0, false); }
                break;
            case "player_groups_get":
                if (r["revision"] is not null && (Int(r, "revision") != groupsRevision || (uint)r["archive_generation"]! != generation))
                    throw new Refused("revision_conflict");
                var groups = timelines.Values.SelectMany(t => t.Groups).Where(g => g != Guid.Empty).Distinct().Order().ToArray();
                var from = Int(r, "offset");
                var part = groups.Skip(from).Take(PageSize).ToArray();
                reply["revision"] = groupsRevision;
                reply["archive_generation"] = generation;
                reply["all_groups"] = allGroups;
                reply["include_free"] = includeFree;
                reply["groups"] = new JsonArray([.. part.Select(g => (JsonNode)new JsonObject { ["id"] = g.ToString("N"), ["enabled"] = enabledGroups.Contains(g) })]);
                reply["next_offset"] = from + part.Length < groups.Length ? from + part.Length : 0;
                break;
            case "player_groups_begin":
                if (Int(r, "base_revision") != groupsRevision) throw new Refused("revision_conflict");
                groupUpload = (Text(r, "transfer_id"), groupsRevision, (bool)r["all_groups"]!, (bool)r["include_free"]!, Int(r, "count"), []);
                break;
            case "player_groups_chunk":
                var selection = groupUpload is { } g1 && g1.Transfer == Text(r, "transfer_id") ? g1 : throw new Refused("unknown_transfer");
                if (Int(r, "offset") != selection.Ids.Count) throw new Refused("invalid_offset");
                selection.Ids.AddRange(r["groups"]!.AsArray().Select(v => Guid.ParseExact((string)v!, "N")));
                reply["received"] = selection.Ids.Count;
                break;
            case "player_groups_commit":
                var chosen = groupUpload is { } g2 && g2.Transfer == Text(r, "transfer_id") ? g2 : throw new Refused("unknown_transfer");
                groupUpload = null;
                if (chosen.Ids.Count != chosen.Count) throw new Refused("checksum_mismatch");
                (allGroups, includeFree, enabledGroups) = (chosen.All, chosen.Free, [.. chosen.Ids]);
                reply["revision"] = ++groupsRevision;
                break;
            case "player_groups_abort":
                if (groupUpload?.Transfer == Text(r, "transfer_id")) groupUpload = null;
                break;
            case "battery_log_status":
                // Battery rows are made up rather than sampled: millivolts start at 3900 and fall
                // by one per row, percent stays at 80, RSSI stays at -50, and boot and reset
                // reason stay at 1, so a log read back never shows a real discharge.
                if (batteryActive) Battery(0);
                break;
            case "battery_log_start":
                if (r["confirm"] is null || !(bool)r["confirm"]!) throw new Refused("confirm_required");
                batterySession = Guid.NewGuid().ToString("N")[..8];
                batteryRows.Clear();
                batteryActive = true;
                Battery(1);
                break;
            case "battery_log_stop":
                if (batteryActive) Battery(2);
                batteryActive = false;
                break;
            case "battery_log_read":
                if (Text(r, "session") != batterySession) throw new Refused("session_changed");
                reply["rows"] = new JsonArray([.. batteryRows.Skip(Int(r, "offset")).Take(16).Select(row => (JsonNode)new JsonArray([.. row.Select(v => (JsonNode)v)]))]);
                break;
            default:
                throw new Refused("unsupported");
        }
        if (command.StartsWith("battery_log_"))
        {
            reply["session"] = batterySession;
            reply["active"] = batteryActive;
            reply["count"] = batteryRows.Count;
            reply["capacity"] = 4096;
            reply["log_error"] = "";
        }
        else if (command.StartsWith("player_") || command.StartsWith("timeline_")) Player(reply);
    }

    /// <summary>One battery row: sequence, boot, uptime, millivolts, percent, RSSI, flags (bit 0 Wi-Fi, bit 1 playing, event above bit 8), reset reason.</summary>
    private void Battery(long evt) =>
        batteryRows.Add([batteryRows.Count + 1, 1, (long)Clock, 3900 - batteryRows.Count, 80, -50, evt << 8 | (playing ? 2L : 0L) | 1L, 1]);

    /// <summary>Reads the board file's header: "MBTL", version 1, flags (bit 0 loop, bit 1 groups), channels, duration, points.</summary>
    private static Stored Read(byte[] bytes, int revision)
    {
        if (bytes.Length < 16 || !bytes.AsSpan(0, 4).SequenceEqual("MBTL"u8) || bytes[4] != 1) throw new Refused("invalid_timeline");
        var channels = BitConverter.ToUInt16(bytes, 6);
        var groups = (bytes[5] & 2) == 0 ? [] : Enumerable.Range(0, channels).Select(i => new Guid(bytes.AsSpan(16 + channels * 2 + i * 16, 16))).ToArray();
        return new(revision, bytes, BitConverter.ToInt32(bytes, 8), (bytes[5] & 1) != 0, groups);
    }

    public void Dispose()
    {
        stop.Cancel();
        udp.Dispose();
    }
}
