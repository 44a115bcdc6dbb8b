/*
 * Runs one DMX timeline for one media button at a time, over USB, Wi-Fi, or both. Start cancels
 * the active run under _gate, records the new owner, execution id and cancellation source, then
 * launches RunAsync on the thread pool. RunAsync picks outputs from settings, publishes a
 * DmxTimelinePlayer into _player, and clears the shared state in its finally block only if no
 * newer Start has replaced it. While a run is active, the owner button's PropertyChanged drives
 * pause, resume and stop, and Synchronize, FollowMedia and Seek steer the published player. USB
 * runs are chained so that a new run opens the port only after the previous one has released it.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

/// <summary>
/// Bridges media-button lifecycle events to the DMX timeline player.  Exactly one
/// playback can be active.
/// </summary>
public sealed class DmxButtonPlayback
{
    private readonly AppSettings _settings;
    private readonly DmxLibraryService _library;
    private readonly IDmxUsbDiscovery _discovery;
    private readonly Func<IDmxFrameTransport>? _transport;
    private readonly Func<MediaButton, bool>? _canStart;
    private readonly object _gate = new();
    private CancellationTokenSource? _cancel;
    private MediaButton? _owner;
    private DmxTimelinePlayer? _player;
    private Guid? _executionId;
    private Task _running = Task.CompletedTask;
    /// <summary>
    /// Completes when the latest run has released the USB port; each Start replaces it and hands
    /// the old task to the new run, which awaits it before resolving a port.
    /// </summary>
    private Task _usbRunning = Task.CompletedTask;
    /// <summary>
    /// Set once the active run reports its outputs are running; until then Synchronize refuses with
    /// dmx_initializing.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True when the published player is driven by the Wi-Fi path; FollowMedia forwards media
    /// position only in that mode.
    /// </summary>
    private bool _wireless;
    /// <summary>
    /// Highest accepted sync sequence for the current execution; -1 lets a first request with
    /// sequence 0 through.
    /// </summary>
    private long _lastSyncSequence = -1;
    private readonly EspPlaybackCoordinator _remote;

    public DmxButtonPlayback(AppSettings settings, DmxLibraryService library, IDmxUsbDiscovery? discovery = null,
        Func<IDmxFrameTransport>? transport = null, Func<MediaButton, bool>? canStart = null,
        IEspDmxDeviceService? espService = null, EspNetworkMonitor? networkMonitor = null)
    {
        _settings = settings;
        _library = library;
        _discovery = discovery ?? new DmxUsbDiscovery();
        _transport = transport;
        _canStart = canStart;
        // The shared network monitor is used only when the ESP service is defaulted as well; a
        // supplied service without a monitor gets null.
        _remote = new EspPlaybackCoordinator(
            espService ?? new EspDmxDeviceService(),
            networkMonitor ?? (espService == null ? EspNetworkMonitor.Shared : null));
    }

    public void FollowMedia(MediaButton button, double seconds, bool playing)
    {
        lock (_gate)
        {
            if (!_wireless || button != _owner || _player == null) return;
            // Media position arrives in seconds and the player takes milliseconds, e.g. 2.5 s
            // becomes 2500.
            _player.Synchronize(seconds * 1000, playing, forceSeek: false);
        }
    }

    public Guid? GetExecutionId(MediaButton button)
    {
        lock (_gate) return button == _owner ? _executionId : null;
    }

    public LocalApiReply Synchronize(MediaButton button, DmxSyncRequest request)
    {
        lock (_gate)
        {
            // Checks run in this order, so an invalid request gets 400 even when nothing is
            // playing. Sequences must strictly increase: after accepting 5, a second 5 or a 4
            // returns stale_sync without moving the player.
            if (!request.IsValid) return new LocalApiReply(400, new { error = "invalid_dmx_sync" });
            if (button != _owner) return new LocalApiReply(409, new { error = "dmx_not_active" });
            if (_executionId != request.ExecutionId) return new LocalApiReply(409, new { error = "stale_execution" });
            if (!_ready || _player == null) return new LocalApiReply(409, new { error = "dmx_initializing" });
            if (request.Sequence!.Value <= _lastSyncSequence) return new LocalApiReply(409, new { error = "stale_sync" });
            var result = _player.Synchronize(request.PositionMs!.Value, request.IsPlaying!.Value, request.ForceSeek);
            // Recorded even when result.Accepted is false, so the same sequence cannot be
            // replayed.
            _lastSyncSequence = request.Sequence.Value;
            return new LocalApiReply(200, new
            {
                executionId = _executionId, sequence = _lastSyncSequence, accepted = result.Accepted,
                targetPositionMs = result.Target, drift = result.Drift, isPlaying = request.IsPlaying.Value
            });
        }
    }

    public event Action<string>? Failed;
    public event Action<MediaButton>? Ended;

    public bool IsActive(MediaButton button) { lock (_gate) return button == _owner; }
    public (double Position, double Duration) GetTiming(MediaButton button)
    {
        // Returns (0, 0) for any button that is not the owner, or before a player has been
        // published.
        lock (_gate) return button == _owner && _player != null ? (_player.Position, _player.Duration) : (0, 0);
    }

    public void Seek(MediaButton button, double seconds)
    {
        lock (_gate)
        {
            if (button == _owner) _player?.Seek(seconds);
        }
    }

    public void Start(MediaButton button)
    {
        if (button.DmxTimelineId is null) return;
        // The permission check and its Failed event happen outside the lock, before any running
        // playback is cancelled.
        if (_canStart != null && !_canStart(button))
        {
            Failed?.Invoke(DmxButtonAccess.BlockedMessage);
            return;
        }
        Task previous;
        Guid timelineId;
        string deviceId;
        CancellationTokenSource cancel;
        double started;
        TaskCompletionSource usbReleased;
        lock (_gate)
        {
            // Cancels the previous run's token; that run's finally then finds _cancel replaced and
            // leaves the new state alone.
            CancelCurrent();
            _cancel = cancel = new CancellationTokenSource();
            _owner = button;
            button.PropertyChanged += OwnerChanged;
            _executionId = Guid.NewGuid();
            _lastSyncSequence = -1;
            _ready = false;
            // Chains USB ownership: the new run receives the previous release task, and the next
            // run will wait on this run's usbReleased, which RunAsync completes in its finally or
            // earlier when it never needs the port.
            previous = _usbRunning;
            usbReleased = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _usbRunning = usbReleased.Task;
            deviceId = _settings.DmxUsbDeviceId;
            timelineId = button.DmxTimelineId.Value;
            // Captured here so that clocks built later in RunAsync can start at the time already
            // elapsed since Start.
            started = EspPlaybackCoordinator.Now;
            _running = Task.Run(() => RunAsync(previous, button, timelineId, deviceId, cancel, started, usbReleased));
        }
    }

    private async Task RunAsync(Task previous, MediaButton button, Guid timelineId, string deviceId,
        CancellationTokenSource cancel, double started, TaskCompletionSource usbReleased)
    {
        // Waits for the previous run to release USB, then maps the selected device id to a port
        // via discovery, falling back to a COM name in parentheses in the stored device name, e.g.
        // "Interface (COM7)" gives COM7; throws if neither yields a port.
        async Task<string> ResolveUsbAsync(CancellationToken token)
        {
            await previous.ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(deviceId))
                throw new InvalidOperationException(DesktopText.Get("UI_Select_a_USB_DMX_device_f08a5a31"));
            string? resolved = _discovery.KnownDevices
                .FirstOrDefault(d => string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase))?.Port;
            if (string.IsNullOrEmpty(resolved))
            {
                var match = Regex.Match(_settings.DmxUsbDeviceName, @"\((COM[0-9]+)\)", RegexOptions.IgnoreCase);
                if (match.Success) resolved = match.Groups[1].Value;
            }
            return resolved ?? throw new InvalidOperationException(DesktopText.Get("UI_The_DMX_device_selected_in_1737603c"));
        }

        try
        {
            cancel.Token.ThrowIfCancellationRequested();
            var targets = DmxButtonOutput.Targets(_settings, _library.Root);
            bool wifi = DmxButtonOutput.UsesWifi(_settings, _library.Root);
            // With Wi-Fi enabled, USB is used only if a device is selected; without Wi-Fi, USB is
            // kept even with no device so that ResolveUsbAsync reports the missing selection.
            bool usb = DmxButtonOutput.UsesUsb(_settings, _library.Root) && (!wifi || !string.IsNullOrWhiteSpace(deviceId));
            if (!usb && !wifi) throw new InvalidOperationException(DesktopText.Get("DMX_EditorOutputsDisabled"));
            if (wifi && !usb)
            {
                // The Wi-Fi-only path never opens the port, so its USB release is passed on as
                // soon as the previous run's release completes.
                _ = previous.ContinueWith(_ => usbReleased.TrySetResult(), TaskScheduler.Default);
                var entry = _library.Find(timelineId);
                // A missing timeline is not an error here; the clock is then built from the
                // duration the coordinator reports through configureClock.
                DmxTimelinePlayer? clock = entry is null ? null : new DmxTimelinePlayer(entry.Timeline);
                if (clock != null)
                {
                    // DMX-only buttons start at 0; others skip ahead by the time since Start, e.g.
                    // 800 ms elapsed starts the clock at 0.8 s.
                    clock.StartClock(button.IsDmxOnly ? 0 : Math.Max(0, EspPlaybackCoordinator.Now - started) / 1000);
                    lock (_gate)
                    {
                        // Rechecking cancellation under the lock keeps a superseded run from
                        // overwriting the state of a newer Start.
                        cancel.Token.ThrowIfCancellationRequested();
                        _player = clock; _wireless = true; _ready = true;
                        if (button.IsPaused) clock.Pause();
                    }
                }
                // Until a clock exists, snapshots are built from the elapsed time and the button's
                // pause state.
                await _remote.RunAsync(targets, new EspTimelinePayload(timelineId.ToString("N"), Array.Empty<byte>()),
                    () => clock?.Snapshot() ?? new EspPlaybackSnapshot(button.IsDmxOnly ? 0 : Math.Max(0, EspPlaybackCoordinator.Now - started), !button.IsPaused, 0, EspPlaybackCoordinator.Now, 1),
                    1, loop: true,
                    ready: () => { lock (_gate) { cancel.Token.ThrowIfCancellationRequested(); _ready = true; } },
                    token: cancel.Token, warning: message => Failed?.Invoke(message),
                    configureClock: (duration, loop) =>
                    {
                        if (clock != null) return;
                        clock = new DmxTimelinePlayer(duration / 1000.0, loop);
                        clock.StartClock(button.IsDmxOnly ? 0 : Math.Max(0, EspPlaybackCoordinator.Now - started) / 1000);
                        lock (_gate)
                        {
                            cancel.Token.ThrowIfCancellationRequested();
                            _player = clock; _wireless = true;
                            if (button.IsPaused) clock.Pause();
                        }
                    }).ConfigureAwait(false);
                return;
            }
            cancel.Token.ThrowIfCancellationRequested();
            // USB and combined output need the loaded timeline, so a missing one fails the run.
            var loaded = _library.Find(timelineId) ?? throw new InvalidOperationException(DesktopText.Get("UI_The_linked_timeline_is_missing_598f4bfb"));
            var player = new DmxTimelinePlayer(loaded.Timeline, _transport);
            lock (_gate) { cancel.Token.ThrowIfCancellationRequested(); _player = player; }
            // Combined output gets an empty port and resolves it through ResolveUsbAsync, which
            // also waits for the previous run's USB release.
            if (wifi) await DmxCombinedPlayback.RunAsync(player, string.Empty, _remote, targets, timelineId,
                started: () => { lock (_gate) { cancel.Token.ThrowIfCancellationRequested(); _wireless = true; if (button.IsPaused) player.Pause(); } },
                ready: () => { lock (_gate) { cancel.Token.ThrowIfCancellationRequested(); _ready = true; } },
                token: cancel.Token, warning: message => Failed?.Invoke(message),
                resolveUsb: ResolveUsbAsync,
                usbCompleted: () => usbReleased.TrySetResult()).ConfigureAwait(false);
            else
            {
                string port = await ResolveUsbAsync(cancel.Token).ConfigureAwait(false);
                // The ready callback applies a pause that happened while the port was being
                // opened, then marks the run ready.
                await player.RunAsync(port, () => { lock (_gate) { cancel.Token.ThrowIfCancellationRequested(); if (button.IsPaused) player.Pause(); _ready = true; } },
                    cancel.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors raised after cancellation come from stopping and are not reported.
            if (!cancel.IsCancellationRequested)
                Failed?.Invoke(DesktopText.Format("UI_DMX_0_1_bbd30136", button.Label, ex.Message));
        }
        finally
        {
            // Awaiting the predecessor keeps the release chain ordered: this run's usbReleased
            // never completes before the previous run's.
            await previous.ConfigureAwait(false);
            usbReleased.TrySetResult();
            bool ended = false;
            lock (_gate)
            {
                // Only the run that is still current clears shared state. After StopAsync or an
                // owner stop, _owner is already null, so Ended is raised only when the run
                // finishes on its own.
                if (_cancel == cancel)
                {
                    ended = _owner == button;
                    if (_owner != null) _owner.PropertyChanged -= OwnerChanged;
                    _owner = null; _player = null; _wireless = false; _cancel = null;
                    _executionId = null;
                    _ready = false;
                }
                cancel.Dispose();
            }
            // Raised outside the lock so handlers can call back into this class.
            if (ended) Ended?.Invoke(button);
        }
    }

    private void OwnerChanged(object? sender, PropertyChangedEventArgs e)
    {
        lock (_gate)
        {
            if (sender != _owner || _owner is null) return;
            // The owner stopping playback cancels the run; pause and resume are mirrored onto the
            // player.
            if (e.PropertyName == nameof(MediaButton.IsPlaying) && !_owner.IsPlaying) CancelCurrent();
            else if (e.PropertyName == nameof(MediaButton.IsPaused))
            {
                if (_owner.IsPaused) _player?.Pause();
                else _player?.Resume();
            }
        }
    }

    /// <summary>
    /// Must be called under _gate. It leaves _cancel set so the cancelled run's finally can still
    /// recognise itself as current if no new Start follows.
    /// </summary>
    private void CancelCurrent()
    {
        _cancel?.Cancel();
        if (_owner != null) _owner.PropertyChanged -= OwnerChanged;
        _owner = null; _player = null; _wireless = false; _executionId = null; _ready = false;
    }

    public Task StopAsync(MediaButton? button = null)
    {
        lock (_gate)
        {
            if (button != null && button != _owner) return Task.CompletedTask;
            CancelCurrent();
            // Returns the latest run's task so callers can await its cleanup; a request for
            // another button is ignored.
            return _running;
        }
    }
}
