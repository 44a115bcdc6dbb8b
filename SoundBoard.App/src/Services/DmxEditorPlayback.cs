/*
 * Plays a timeline on ESP targets while keeping a local DmxTimelinePlayer clock in step, then
 * pauses that clock however the run ends.
 */
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

public sealed class DmxEditorPlayback(IEspDmxDeviceService service, EspNetworkMonitor? monitor = null) {
    public async Task RunAsync(EspPlaybackTarget[] targets, Guid timelineId, double startAt,
        Action<DmxTimelinePlayer> started, Action ready, CancellationToken token, Action<string>? warning = null,
        DmxTimelinePlayer? localClock = null) {
        if (!double.IsFinite(startAt) || startAt < 0) throw new ArgumentOutOfRangeException(nameof(startAt));
        DmxTimelinePlayer? clock = localClock;
        var launch = EspPlaybackCoordinator.Now;
        try {
            token.ThrowIfCancellationRequested();
            // A caller-supplied clock starts at once; otherwise the clock is built when the
            // devices report the timeline duration.
            if (clock is not null) { clock.StartClock(startAt); started(clock); }
            await new EspPlaybackCoordinator(service, monitor).RunAsync(targets,
                new EspTimelinePayload(timelineId.ToString("N"), []), () => clock?.Snapshot()
                    ?? new EspPlaybackSnapshot(startAt * 1000, true, 0, EspPlaybackCoordinator.Now, 1), 1d, true, ready,
                token, warning, onDurationReceived: (duration, loop) => {
                if (localClock is not null) return;
                clock = new DmxTimelinePlayer(duration / 1000d, loop);
                // Skips ahead by the time spent waiting: with startAt 2 and 350 ms since launch,
                // the clock starts at 2.35 s.
                clock.StartClock(startAt + (EspPlaybackCoordinator.Now - launch) / 1000);
                started(clock);
            });
        } finally {
            // This also runs on cancellation and on errors.
            clock?.Pause();
        }
    }
}
