using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace SoundBoard.App.Services;

/// <summary>
/// Plays a timeline stored on the boards over Wi-Fi and keeps them on the host clock: each board's clock is
/// measured (player_clock), the timeline prepared (player_prepare), started (player_start) and then resent the
/// snapshot whenever it changes and every second (player_sync); the session ends with player_stop_session.
/// </summary>
public sealed class EspPlaybackCoordinator(IEspDmxDeviceService service, EspNetworkMonitor? monitor = null)
{
    private static readonly ConcurrentDictionary<string, string> states = new();

    /// <summary>Host clock in milliseconds.</summary>
    public static double Now => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

    public static string StatusFor(string deviceId) => states.GetValueOrDefault(deviceId, "");

    /// <summary>Three samples; the shortest round trip gives the offset of the board clock from <see cref="Now"/>.</summary>
    public async Task<EspClockEstimate> MeasureAsync(EspDmxDevice device, CancellationToken token)
    {
        EspClockEstimate? best = null;
        for (var i = 0; i < 3; i++)
        {
            var sent = Now;
            var r = await service.TimelineCommandAsync(device, "player_clock", null, token, EspDmxTransport.Wifi);
            var received = Now;
            var estimate = new EspClockEstimate(r.GetProperty("device_ms").GetDouble() - (sent + received) / 2, received - sent,
                r.GetProperty("boot_id").GetString() ?? "", r.GetProperty("epoch").GetUInt32(), r.GetProperty("session_id").GetString() ?? "",
                r.TryGetProperty("rate_supported", out var rate) && rate.ValueKind == JsonValueKind.True);
            if (best is null || estimate.RoundTripMs < best.RoundTripMs) best = estimate;
        }
        return best!;
    }

    /// <summary>
    /// Runs until the token is cancelled. No targets means every board on the network; a caller that does not
    /// know the duration passes 1 and gets the stored timeline's duration and loop through configureClock.
    /// </summary>
    public async Task RunAsync(EspPlaybackTarget[] targets, EspTimelinePayload payload, Func<EspPlaybackSnapshot> snapshot, double durationMs, bool loop,
        Action ready, CancellationToken token, Action<string>? warning = null, EspDmxScan? scan = null, Action<int, bool>? configureClock = null)
    {
        scan ??= monitor is null ? await service.ScanAsync(token) : await monitor.GetOrScanAsync(service, token);
        var found = scan.Devices.Where(d => d.NetworkReachable && d.TimelineArchiveSupported && (targets.Length == 0 || targets.Any(t => t.Id == d.Id))).ToArray();
        foreach (var missing in targets.Where(t => !found.Any(d => d.Id == t.Id)))
            warning?.Invoke(missing.Name + ": " + DesktopText.Get("DMX_Unreachable"));
        var session = Guid.NewGuid().ToString("N");
        var warned = new HashSet<string>();
        var configured = 0;
        Task<JsonElement> Command(EspDmxDevice device, string command, Dictionary<string, object?> fields, CancellationToken cancel) =>
            service.TimelineCommandAsync(device, command, fields, cancel, EspDmxTransport.Wifi);
        void Fail(EspDmxDevice device, Exception ex)
        {
            states[device.Id] = DesktopText.Get("DMX_CoreFailed");
            monitor?.Invalidate(device.Id);
            // One warning per board and run, so a board that stays away is not reported every second.
            lock (warned) if (!warned.Add(device.Id)) return;
            warning?.Invoke(device.Name + ": " + (ex is EspDmxCommandException command ? command.Code : ex.Message));
        }
        async Task<(EspDmxDevice Device, EspClockEstimate Clock)?> Prepare(EspDmxDevice device)
        {
            try
            {
                if (monitor is null || !monitor.TryPreparation(device, out var clock, out var archive))
                {
                    clock = await MeasureAsync(device, token);
                    archive = await EspTimelineArchive.ReadAsync(service, device, EspDmxTransport.Wifi, token);
                }
                var entry = archive.GetProperty("timelines").EnumerateArray().FirstOrDefault(t => t.GetProperty("id").GetString() == payload.Id);
                if (entry.ValueKind != JsonValueKind.Object) throw new EspDmxCommandException("timeline_missing");
                var storedLoop = entry.GetProperty("loop").GetBoolean();
                if (durationMs <= 1 && Interlocked.Exchange(ref configured, 1) == 0) configureClock?.Invoke(entry.GetProperty("duration_ms").GetInt32(), storedLoop);
                await Command(device, "player_prepare", new() { ["session_id"] = session, ["timeline_id"] = payload.Id,
                    ["revision"] = entry.GetProperty("revision").GetInt32(), ["loop"] = loop && storedLoop, ["epoch"] = clock.Epoch }, token);
                return (device, clock);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex) { Fail(device, ex); return null; }
        }
        async Task Send((EspDmxDevice Device, EspClockEstimate Clock) board, string command, EspPlaybackSnapshot now)
        {
            try
            {
                // The snapshot's position holds at its captured host time, which becomes board time through the offset.
                var fields = new Dictionary<string, object?> { ["session_id"] = session, ["at_ms"] = (long)Math.Round(now.CapturedMs + board.Clock.OffsetMs),
                    ["position_ms"] = (long)Math.Round(now.PositionMs), ["playing"] = now.Playing };
                if (board.Clock.RateSupported) fields["rate"] = now.Rate;
                var reply = await Command(board.Device, command, fields, token);
                states[board.Device.Id] = DesktopText.Get("DMX_CoreState_" + reply.GetProperty("player_state").GetString());
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex) { Fail(board.Device, ex); }
        }
        var boards = (await Task.WhenAll(found.Select(Prepare))).Where(b => b is not null).Select(b => b!.Value).ToArray();
        if (boards.Length == 0)
        {
            if (found.Length == 0 && targets.Length == 0) warning?.Invoke(DesktopText.Get("DMX_NoDevices"));
            return;
        }
        try
        {
            long? revision = null;
            var sentAt = 0d;
            while (true)
            {
                var now = snapshot();
                if (now.Revision != revision || Now - sentAt >= 1000)
                {
                    await Task.WhenAll(boards.Select(b => Send(b, revision is null ? "player_start" : "player_sync", now)));
                    if (revision is null) ready();
                    revision = now.Revision;
                    sentAt = Now;
                }
                await Task.Delay(50, token);
            }
        }
        finally
        {
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await Task.WhenAll(boards.Select(async b =>
            {
                states.TryRemove(b.Device.Id, out _);
                try { await Command(b.Device, "player_stop_session", new() { ["session_id"] = session }, cleanup.Token); }
                catch { }
            }));
        }
    }
}
