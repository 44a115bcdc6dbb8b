/*
 * Starts one DmxTimelinePlayer clock, then runs USB output and Wi-Fi/ESP32 output in parallel from
 * it, both under one linked stop token. A monitor cancels that token when the clock reaches the
 * timeline's duration, which ends both outputs. The caller's ready callback fires once, from
 * whichever output signals first.
 */
namespace SoundBoard.App.Services;

/// <summary>Drive Wi-Fi and a selected USB output from one playback clock.</summary>
public static class DmxCombinedPlayback
{
    public static async Task RunAsync(DmxTimelinePlayer player, string port, EspPlaybackCoordinator remote, EspPlaybackTarget[] targets,
        Guid timelineId, Action started, Action ready, CancellationToken token, double startAt = 0, Action<string>? warning = null,
        Func<CancellationToken, Task<string>>? resolveUsb = null, Action? usbCompleted = null)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        int signalled = 0;
        // Interlocked.Exchange lets only the first caller through, so USB and Wi-Fi both calling
        // Ready invoke ready once.
        void Ready() { if (Interlocked.Exchange(ref signalled, 1) == 0) ready(); }
        // Turns an output's failure into a prefixed warning so the other output keeps running;
        // cancellation is swallowed only when it came from the stop token.
        async Task Observe(string name, Func<Task> run)
        {
            try { await run(); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception ex) { warning?.Invoke(name + ": " + ex.Message); }
        }
        async Task Monitor()
        {
            while (player.Position < player.Duration) await Task.Delay(25, stop.Token);
            stop.Cancel();
        }
        async Task Usb()
        {
            try
            {
                string resolved = resolveUsb == null ? port : await resolveUsb(stop.Token);
                // preserveClock keeps the clock started below instead of restarting it when the
                // port opens.
                await player.RunAsync(resolved, Ready, stop.Token, startAt, preserveClock: true);
            }
            finally { usbCompleted?.Invoke(); }
        }
        Task Wifi() => remote.RunAsync(targets,
            new EspTimelinePayload(timelineId.ToString("N"), Array.Empty<byte>()),
            player.Snapshot, player.Duration * 1000, loop: true, ready: Ready, token: stop.Token,
            warning: message => warning?.Invoke("Wi-Fi / ESP32 DMX: " + message),
            configureClock: (_, _) => { });
        var finish = Task.CompletedTask;
        try
        {
            token.ThrowIfCancellationRequested();
            player.StartClock(startAt);
            started();
            finish = Monitor();
            var usbTask = Observe("USB / DMX", Usb);
            var wifiTask = Observe("Wi-Fi / ESP32 DMX", Wifi);
            await Task.WhenAll(usbTask, wifiTask);
        }
        finally
        {
            // Cancelling here also ends the monitor when the outputs stopped early; the player is
            // paused even if awaiting the monitor fails.
            stop.Cancel();
            try { await finish; }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            finally { player.Pause(); }
        }
    }
}
