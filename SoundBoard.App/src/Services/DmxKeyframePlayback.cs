/*
 * Plays one timeline segment to DMX outputs while a reference audio file plays alongside.
 * PlayAsync swaps in the current segment and frame player under _gate. On the first call only, it
 * starts the USB and ESP output loops, which then read Frame and Snapshot. Update publishes the
 * play position and play state to those loops and keeps the audio player's seek and pause state in
 * step. StopAsync tears down the audio, waits for the output loops to end, and clears the state so
 * that a later PlayAsync starts fresh.
 */
using System.Globalization;
using System.Threading;
using LibVLCSharp.Shared;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

/// <summary>
/// `document` builds the timeline document for the segment being played. `transport` is handed to
/// the USB output when the USB output is created.
/// </summary>
public sealed class DmxKeyframePlayback(Func<DmxTimelineSegment, DmxTimelineDocument> document, string mediaPath, string usbPort, bool esp, Guid? timelineId, EspNetworkMonitor monitor, double rate, Action<string> warning, IEspDmxDeviceService? devices = null, Func<IDmxFrameTransport>? transport = null, string[]? audioOptions = null) : IDmxKeyframePlayback, IDisposable
{
    private readonly IEspDmxDeviceService _devices = devices ?? new EspDmxDeviceService();
    private readonly object _gate = new();
    private readonly SemaphoreSlim _stopGate = new(1, 1);
    private CancellationTokenSource? _run;
    private Task _outputs = Task.CompletedTask;
    private DmxTimelinePlayer? _frames;
    private DmxTimelineSegment? _segment;
    private LibVLC? _vlc;
    private MediaPlayer? _audio;
    private Media? _media;
    private bool _audioPlaying;
    private readonly string[] _audioOptions = audioOptions ?? [];
    /// <summary>
    /// Position 0 ms, paused, revision 0, rate 1, until the first Update.
    /// </summary>
    private EspPlaybackSnapshot _snapshot = new(0, false, 0, 0, 1);

    public async Task PlayAsync(DmxTimelineSegment segment, double position, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var timeline = document(segment);
        // A frame player is built only when the document has a non-group track and some track
        // holds segments. Otherwise Frame sends blank frames.
        var player = timeline.Tracks.Any(t => !t.IsGroup) && timeline.Tracks.Any(t => t.Segments.Count > 0)
            ? new DmxTimelinePlayer(timeline) : null;
        // Keeps a private copy so that edits to the caller's segment do not move the playback
        // bounds.
        lock (_gate) { _segment = segment.Copy(); _frames = player; }
        Update(position, false);
        // Output loops start once and keep running across later PlayAsync calls, which only
        // replace the segment and frames they read.
        if (_run == null)
        {
            _run = CancellationTokenSource.CreateLinkedTokenSource(token);
            var cancellation = _run.Token;
            // Cancellation from this run ends an output quietly. Any other failure is reported
            // through `warning` instead of failing PlayAsync.
            async Task Guard(string name, Func<Task> action)
            {
                try { await action().ConfigureAwait(false); }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
                catch (Exception x) { warning(name + ": " + x.Message); }
            }
            var outputs = new List<Task>();
            if (!string.IsNullOrWhiteSpace(usbPort) && player != null)
                outputs.Add(Guard("USB / DMX", () => new DmxTestOutput(transport).RunAsync(usbPort, () => { }, cancellation, Frame)));
            if (esp)
            {
                // ESP output needs a saved timeline id. Without one, only a warning is raised and
                // USB output can still run.
                if (timelineId == null) warning(DesktopText.Get("DMX_EditorSaveFirst"));
                else outputs.Add(Guard("DMX Board", () => new EspPlaybackCoordinator(_devices, monitor).RunAsync([], new EspTimelinePayload(timelineId.Value.ToString("N"), []), Snapshot,
                    (segment.Start + segment.Duration) * 1000, false, () => { }, cancellation, warning, null, (_, _) => { })));
            }
            _outputs = Task.WhenAll(outputs);
        }
        if (!string.IsNullOrWhiteSpace(mediaPath))
        {
            if (!File.Exists(mediaPath)) warning(DesktopText.Get("DMX_ReferenceNotPresent"));
            else
            {
                // LibVLC is created lazily and reused. Each call only builds a new Media with its
                // own start, stop and rate options.
                if (_audio == null)
                {
                    Core.Initialize();
                    _vlc = new LibVLC(["--no-video", "--no-video-title-show", "--audio-time-stretch", "--file-caching=100", .. _audioOptions]);
                    _audio = new MediaPlayer(_vlc);
                }
                var previous = _media;
                _media = new Media(_vlc!, mediaPath);
                _media.AddOption(":no-video");
                // VLC times are in seconds from the start of the file. For example, Start 12 and
                // position 3 begin at 15, and Duration 5 stops at 17.
                _media.AddOption(":start-time=" + (segment.Start + position).ToString(CultureInfo.InvariantCulture));
                _media.AddOption(":stop-time=" + (segment.Start + segment.Duration).ToString(CultureInfo.InvariantCulture));
                _media.AddOption(":rate=" + rate.ToString(CultureInfo.InvariantCulture));
                var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                EventHandler<EventArgs>? playing = (_, _) => ready.TrySetResult();
                EventHandler<EventArgs>? errored = (_, _) => ready.TrySetException(new InvalidOperationException("Cannot play reference audio."));
                _audio.Playing += playing;
                _audio.EncounteredError += errored;
                try
                {
                    if (!_audio.Play(_media)) throw new InvalidOperationException("Cannot play reference audio.");
                    // Waits for the Playing event for up to 8 seconds. An error event or
                    // cancellation fails the call.
                    await ready.Task.WaitAsync(TimeSpan.FromSeconds(8), token);
                    _audio.Mute = false; _audioPlaying = true;
                }
                finally
                {
                    _audio.Playing -= playing;
                    _audio.EncounteredError -= errored;
                    // The previous media is disposed only after the new one has been handed to the
                    // player.
                    previous?.Dispose();
                }
            }
        }
        // Playing is published only after audio has started, so DMX and audio begin together.
        token.ThrowIfCancellationRequested(); Update(position, true);
    }
    private EspPlaybackSnapshot Snapshot() { lock (_gate) return _snapshot; }
    private byte[] Frame()
    {
        // Clamping just below the segment end keeps the last frame inside the segment. For
        // example, Start 10 and Duration 5 at 15000 ms evaluate 14.999999.
        lock (_gate) return _frames == null || _segment == null ? new byte[513] : _frames.FrameAt(Math.Min(_snapshot.PositionMs / 1000, _segment.Start + _segment.Duration - 0.000001));
    }
    public void Update(double position, bool playing, bool seek = false)
    {
        lock (_gate)
        {
            if (_segment == null) return;
            var absolute = _segment.Start + Math.Clamp(position, 0, _segment.Duration);
            // The revision rises on a seek or a play-state change, so ESP receivers can tell a
            // jump from ordinary progress. Plain position updates keep the same revision.
            _snapshot = new(absolute * 1000, playing,
                _snapshot.Revision + (seek || playing != _snapshot.Playing ? 1 : 0), EspPlaybackCoordinator.Now, rate);
            if (_audio != null)
            {
                // The audio player's Time is in milliseconds, so the absolute seconds are
                // converted.
                if (seek) _audio.Time = (long)(absolute * 1000);
                if (playing != _audioPlaying)
                {
                    _audio.SetPause(!playing);
                    if (playing) _audio.Mute = false;
                    _audioPlaying = playing;
                }
            }
        }
    }
    public async Task StopAsync()
    {
        // The semaphore serializes stops, so overlapping calls never dispose the same objects
        // twice.
        await _stopGate.WaitAsync();
        try
        {
            _run?.Cancel();
            if (_audio != null) { _audio.Stop(); _audio.Dispose(); _audio = null; }
            _media?.Dispose(); _media = null; _vlc?.Dispose(); _vlc = null; _audioPlaying = false;
            try { await _outputs; }
            finally
            {
                _run?.Dispose(); _run = null;
                // Frames and segment are cleared only after the outputs finish, so Frame stays
                // valid while they wind down. Later Update calls return early until the next
                // PlayAsync.
                lock (_gate) { _frames = null; _segment = null; }
            }
        }
        finally { _stopGate.Release(); }
    }
    /// <summary>
    /// Dispose only signals cancellation. Audio and the other resources are released by StopAsync.
    /// </summary>
    public void Dispose() => _run?.Cancel();
}
