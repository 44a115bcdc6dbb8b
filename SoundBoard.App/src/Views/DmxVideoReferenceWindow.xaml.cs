/*
 * Shows a reference video or audio file in a window that follows an external timeline, using
 * LibVLC for decoding and output. The owner drives it through LoadVideo and Synchronize, and the
 * window answers with SeekPreparing, SeekReady, DurationChanged and Failed, while its own
 * transport controls only raise request events. A seek mutes and pauses the player and shows a
 * preparation cover. After an 80 ms debounce it either moves a paused video directly or reopens
 * the media at the target; .mp3 and .wav files are reopened through an exact audio stream that
 * starts at the target, so player time is offset by _mediaOffset. Player events are marshalled to
 * the UI thread and dropped once a newer open has begun, and an optional audio diagnostic session
 * logs sync samples until it completes.
 */
using System.Runtime.InteropServices;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

public partial class DmxVideoReferenceWindow : Window
{
    /// <summary>
    /// Elapsed time written into each diagnostic record; it starts when the window is constructed.
    /// </summary>
    private readonly Stopwatch _diagnosticClock = Stopwatch.StartNew();
    /// <summary>
    /// Runs LogSync("sample") every 100 ms while a diagnostic session is active.
    /// </summary>
    private readonly DispatcherTimer _diagnosticTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Tick count and offset-adjusted media time of the last TimeChanged report; -1 means no report
    /// since the last OpenAt. They are written from player events and read through Interlocked.
    /// </summary>
    private long _lastMediaReportAt = -1;
    private long _lastMediaReportMs = -1;
    /// <summary>
    /// Polls preparation every 20 ms: it reveals the status after 150 ms, completes audio
    /// positioning, and fails preparation after 30 s.
    /// </summary>
    private readonly DispatcherTimer _preparationTimer = new() { Interval = TimeSpan.FromMilliseconds(20) };
    /// <summary>
    /// Raised once per QueueSeek and written into each diagnostic record.
    /// </summary>
    private int _seekNumber;
    /// <summary>
    /// Holds one of .25, .5, .75 or 1, as Synchronize enforces; media opens at rate 1 and receives
    /// this rate through ApplyPlaybackRate.
    /// </summary>
    private double _playbackRate = 1;
    private readonly ReferencePlaybackClock _mediaClock = new();
    /// <summary>
    /// Debounce timer for QueueSeek; its tick runs FlushSeek.
    /// </summary>
    private readonly DispatcherTimer _seekTimer = new() { Interval = TimeSpan.FromMilliseconds(80) };
    private TimelineAudioDiagnostic? _audioDiagnostic;
    /// <summary>
    /// Set once the close path has stopped the diagnostic session, so repeated close attempts don't
    /// stop it again.
    /// </summary>
    private bool _audioDiagnosticClosing;
    private string? _audioDiagnosticZip;
    /// <summary>
    /// Width-to-height ratio of the video, cached after the first successful size query and cleared
    /// by LoadVideo.
    /// </summary>
    private double? _videoAspect;
    /// <summary>
    /// Set by CloseFromEditor; until then OnClosing cancels every close.
    /// </summary>
    private bool _allowClose;

    [DllImport("user32.dll")]
    private static extern IntPtr GetSystemMenu(IntPtr window, bool revert);

    [DllImport("user32.dll")]
    private static extern uint EnableMenuItem(IntPtr menu, uint item, uint flags);
    /// <summary>
    /// Supplies the timeline JSON for a new diagnostic session; "{}" is used when it is unset.
    /// </summary>
    public Func<string>? DiagnosticTimelineJson { get; set; }

    private void InitializeSyncDiagnostics()
    {
        _diagnosticTimer.Tick += (_, _) => LogSync("sample");
        // While a diagnostic session is still running, an allowed close is cancelled, the session
        // is stopped and awaited, and CloseFromEditor runs again. By then Completion has finished,
        // so the second close goes through.
        Closing += async (_, e) =>
        {
            if (!_allowClose || _audioDiagnostic is null || _audioDiagnostic.Completion.IsCompleted) return;
            e.Cancel = true;
            if (_audioDiagnosticClosing) return;
            _audioDiagnosticClosing = true;
            var session = _audioDiagnostic;
            session.Stop();
            // A failing session is ignored here so the window still closes.
            try { await session.Completion; } catch { }
            CloseFromEditor();
        };
        Closed += (_, _) => { _diagnosticTimer.Stop(); LogSync("window_closed"); };
    }

    /// <summary>
    /// Writes one record only while a session is active and a player exists. DriftMs is requested
    /// minus observed media time, so 10 s requested against 9950 ms gives 50; it is null while VLC
    /// reports no time. PostAgeMs is how long ago the last TimeChanged report arrived.
    /// </summary>
    public void LogSync(string eventName, string? detail = null)
    {
        if (_audioDiagnostic is null || _audioDiagnostic.Completion.IsCompleted || _player is null) return;
        var qpc = TimelineAudioDiagnostic.Qpc100ns;
        var machineMs = Environment.TickCount64;
        var observedAt = Interlocked.Read(ref _lastMediaReportAt);
        var mediaMs = MediaTime;
        var rate = _playbackRate;
        var posted = Interlocked.Read(ref _lastMediaReportMs);
        _audioDiagnostic?.Log(new
        {
            Event = eventName,
            Detail = detail,
            UtcTime = DateTime.UtcNow,
            ElapsedMs = _diagnosticClock.Elapsed.TotalMilliseconds,
            Qpc100ns = qpc,
            SeekNumber = _seekNumber,
            RequestedMs = _requestedPosition * 1000,
            MediaMs = mediaMs,
            DriftMs = mediaMs < 0 ? (double?)null : _requestedPosition * 1000 - mediaMs,
            PostedMs = posted,
            PostAgeMs = observedAt < 0 ? (long?)null : machineMs - observedAt,
            PlaybackRate = rate,
            VlcRate = _player.Rate,
            State = _player.State.ToString(),
            Running = _running,
            Ready = _ready,
            AwaitingClock = _awaitingClock,
            Preparing = IsPreparing,
            MediaOffsetMs = _mediaOffset * 1000,
            ExactInput = _exactInput is not null,
            PendingSeekMs = _pendingSeekSeconds is { } pendingSeek ? pendingSeek * 1000 : (double?)null,
            OpeningMs = _openingPosition * 1000,
            AlignmentMs = _alignmentTarget is { } alignment ? alignment * 1000 : (double?)null,
            Mute = _player.Mute,
            Volume = _player.Volume,
            AudioTrack = _player.AudioTrack
        });
    }

    /// <summary>
    /// A second click stops the running session and leaves the button disabled until
    /// ObserveAudioDiagnostic resets it. A new session needs a loaded media path.
    /// </summary>
    private async void AudioDiagnostic_Click(object sender, RoutedEventArgs e)
    {
        if (_audioDiagnostic is not null)
        {
            _audioDiagnostic.Stop();
            AudioDiagnosticButton.IsEnabled = false;
            return;
        }
        if (_mediaPath is null) return;
        AudioDiagnosticButton.IsEnabled = false;
        AudioDiagnosticFolder.IsEnabled = false;
        try
        {
            var session = new TimelineAudioDiagnostic(_mediaPath, DiagnosticTimelineJson?.Invoke() ?? "{}", _vlc.Version);
            _audioDiagnostic = session;
            LogSync("media_loaded", Path.GetFileName(_mediaPath));
            _diagnosticTimer.Start();
            // Ready yields the signal state; zero means no audio output was detected, so the
            // session is stopped at once, and its completion is still observed below.
            var signalState = await session.Ready;
            DesktopText.Set(AudioDiagnosticButton, "Content", DesktopText.Get("DMX_AudioDiagnosticStop"));
            DesktopText.Set(AudioDiagnosticStatus, "Text", DesktopText.Get(
                signalState > 0 ? "DMX_AudioDiagnosticRunning" : "DMX_AudioDiagnosticNoOutput"));
            AudioDiagnosticButton.IsEnabled = true;
            if (signalState == 0) session.Stop();
            await ObserveAudioDiagnostic(session);
        }
        catch (Exception ex) { _audioDiagnostic?.Stop(); AudioDiagnosticStatus.Text = ex.Message;
            // If the session was created before the failure, observing its completion resets the
            // button and timer; otherwise the button is re-enabled here.
            if (_audioDiagnostic is not null) await ObserveAudioDiagnostic(_audioDiagnostic);
            else AudioDiagnosticButton.IsEnabled = true; }
    }

    /// <summary>
    /// Completion yields the zip path that is shown and later opened by the folder button. Whatever
    /// the outcome, sampling stops and the session is cleared so a new one can start.
    /// </summary>
    private async Task ObserveAudioDiagnostic(TimelineAudioDiagnostic session)
    {
        try
        {
            _audioDiagnosticZip = await session.Completion;
            AudioDiagnosticStatus.Text = DesktopText.Get("DMX_AudioDiagnosticSaved") + " " + _audioDiagnosticZip;
            if (!session.HasSignal) AudioDiagnosticStatus.Text += " " + DesktopText.Get("DMX_AudioDiagnosticNoOutput");
            AudioDiagnosticFolder.IsEnabled = true;
        }
        catch (Exception ex) { AudioDiagnosticStatus.Text = ex.Message + " " + session.DirectoryPath; }
        finally
        {
            _diagnosticTimer.Stop();
            _audioDiagnostic = null;
            DesktopText.Set(AudioDiagnosticButton, "Content", DesktopText.Get("DMX_AudioDiagnosticStart"));
            AudioDiagnosticButton.IsEnabled = true;
        }
    }

    private void AudioDiagnosticFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_audioDiagnosticZip is null) return;
        try
        {
            // /select makes Explorer open the containing folder with the zip highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_audioDiagnosticZip}\"")
            { UseShellExecute = true });
        }
        catch (Exception ex) { AudioDiagnosticStatus.Text = ex.Message; }
    }

    public void SetTimelineBackground(Brush brush)
    {
        VideoBackground.Background = brush;
        // Until the real aspect is known, each background change refits the surface, which also
        // retries the size query.
        if (!_audioOnly && _videoAspect is null) UpdateVideoFrame();
    }

    private void VideoBackground_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateVideoFrame();

    /// <summary>
    /// Fits the surface inside the background at the video's aspect ratio, with 16:9 as the
    /// fallback until VLC reports a size. For a 1000×400 area at 16:9, the width is min(1000,
    /// 711.1) = 711.1 and the height is min(400, 562.5) = 400.
    /// </summary>
    private void UpdateVideoFrame()
    {
        if (_closed || _audioOnly || _player is null) return;
        uint videoWidth = 0, videoHeight = 0;
        if (_videoAspect is null && _player.Size(0, ref videoWidth, ref videoHeight)
            && videoWidth > 0 && videoHeight > 0)
            _videoAspect = (double)videoWidth / videoHeight;
        var aspect = _videoAspect ?? 16.0 / 9.0;
        var availableWidth = VideoBackground.ActualWidth;
        var availableHeight = VideoBackground.ActualHeight;
        // Before layout the actual size is zero, so nothing is set.
        if (availableWidth <= 0 || availableHeight <= 0) return;
        VideoSurface.Width = Math.Min(availableWidth, availableHeight * aspect);
        VideoSurface.Height = Math.Min(availableHeight, availableWidth / aspect);
    }

    public void CloseFromEditor()
    {
        if (_closed) return;
        _allowClose = true;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // base.OnClosing raises Closing first, so the diagnostic handler can cancel and defer an
        // allowed close.
        base.OnClosing(e);
        if (!_allowClose) e.Cancel = true;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var systemMenu = GetSystemMenu(
            new WindowInteropHelper(this).Handle, false);
        // Grey out the system menu's Close command; the editor closes this window.
        if (systemMenu != IntPtr.Zero) EnableMenuItem(systemMenu, 0xF060, 0x0001);
    }
    /// <summary>
    /// Player time plus _mediaOffset in ms; VLC's negative no-time value passes through unchanged
    /// so callers can test for &lt; 0. For audio opened at 30 s, a player time of 500 gives 30500.
    /// </summary>
    internal long MediaTime => _player.Time >= 0 ? _player.Time + (long)(_mediaOffset * 1000) : _player.Time;
    /// <summary>
    /// Runs a player callback on the UI thread. It runs only if the window is open and no OpenAt
    /// has started since the event was raised, which drops late events from the previous media.
    /// </summary>
    private void DispatchInput(Action action)
    {
        var generation = Interlocked.Read(ref _inputGeneration);
        Dispatcher.BeginInvoke(() =>
        {
            if (!_closed && generation == _inputGeneration) action();
        });
    }

    public bool IsPreparing { get; private set; }
    /// <summary>
    /// _preparationFailed makes QueueSeek ignore further seeks until LoadVideo clears it.
    /// </summary>
    private void FailPreparation(string message)
    {
        _preparationFailed = true;
        _awaitingClock = false;
        _pendingSeekSeconds = null;
        _seekTimer.Stop();
        _exactStream?.Cancel();
        SetPreparing(false);
        Failed?.Invoke(message);
    }

    /// <summary>
    /// The timer is stopped and the status hidden on every call, so each new preparation restarts
    /// the 150 ms delay before the status appears.
    /// </summary>
    private void SetPreparing(bool value)
    {
        IsPreparing = value;
        PreparationCover.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        _preparationTimer.Stop();
        PreparationStatus.Visibility = Visibility.Collapsed;
        PlayPause.IsEnabled = !value;
        if (value)
        {
            _preparationStarted = DateTime.UtcNow;
            _preparationTimer.Start();
        }
    }

    /// <summary>
    /// Applies only while the clock is awaited and no seek is queued. A running timeline resumes
    /// unmuted and clears _prepared; a paused one keeps _prepared so FlushSeek can reuse this
    /// preroll.
    /// </summary>
    private void CompletePreparation()
    {
        if (_closed || !_awaitingClock || _pendingSeekSeconds is not null) return;
        _awaitingClock = false;
        _resumeRequiresSeek = false;
        _prepared = true;
        SetPreparing(false);
        // On failure FailPreparation has already reported the error.
        if (!ApplyPlaybackRate()) return;
        LogSync("preparation_ready");
        if (_running)
        {
            _prepared = false;
            _player.Mute = false;
            _player.SetPause(false);
        }
        SeekReady?.Invoke(_openingPosition);
    }

    private readonly LibVLC _vlc;
    private LibVLCSharp.Shared.MediaPlayer? _player;
    /// <summary>
    /// Optional hook run on each new player before it is attached to the surface.
    /// </summary>
    private readonly Action<LibVLCSharp.Shared.MediaPlayer>? _configurePlayer;
    private Media? _media;
    private StreamMediaInput? _exactInput;
    private ExactReferenceAudioStream? _exactStream;
    /// <summary>
    /// True while a paused preroll sits at _openingPosition; cleared by OpenAt, by running playback
    /// and by direct run/pause toggles.
    /// </summary>
    private bool _prepared;
    /// <summary>
    /// Seconds added to player time: the opening position for audio files, 0 for video.
    /// </summary>
    private double _mediaOffset;
    /// <summary>
    /// Audio only: set once the stream is paused and rewound to its start, after which the
    /// preparation timer checks the position.
    /// </summary>
    private bool _positioningPaused;
    /// <summary>
    /// Incremented by OpenAt; DispatchInput drops callbacks captured under an older value.
    /// </summary>
    private long _inputGeneration;
    private DateTime _preparationStarted;
    private bool _preparationFailed;
    private string? _mediaPath;
    /// <summary>
    /// True from OpenAt until the media reaches the opening position, ends or fails.
    /// </summary>
    private bool _awaitingClock;
    /// <summary>
    /// Set when a paused video was repositioned in place, so the next resume forces a full seek.
    /// </summary>
    private bool _resumeRequiresSeek;
    /// <summary>
    /// Marks slider updates made by Synchronize so PositionChanged doesn't echo them as
    /// SeekRequested.
    /// </summary>
    private bool _updating;
    public double Duration { get; private set; }
    /// <summary>
    /// Clamped start of the current open in seconds, reported through SeekReady.
    /// </summary>
    private double _openingPosition;
    private bool _running, _closed, _ready, _audioOnly;
    private double _requestedPosition;
    /// <summary>
    /// When set, TryGetPlaybackClock reports the requested position until media time is within 0.5
    /// s of it.
    /// </summary>
    private double? _seekTarget;
    private double? _pendingSeekSeconds;
    /// <summary>
    /// Video only: the prerolled player stays paused until a running timeline reaches this
    /// position.
    /// </summary>
    private double? _alignmentTarget;
    /// <summary>
    /// The window's controls only raise these requests; state changes come back through
    /// Synchronize.
    /// </summary>
    public event Action? PlayRequested;
    public event Action? PauseRequested;
    public event Action? StopRequested;
    public event Action<double>? SeekRequested;
    public event Action<double>? DurationChanged;
    public event Action<string>? Failed;
    public event Action? SeekPreparing;
    public event Action<double>? SeekReady;

    /// <summary>
    /// Returns false when nothing is playing or media has ended. While not ready, while seeking, or
    /// before VLC reports a time, it returns true with the requested position and advancing false.
    /// </summary>
    public bool TryGetPlaybackClock(out double seconds, out bool advancing)
    {
        seconds = _requestedPosition;
        advancing = false;
        if (_closed || _media is null || !_running) return false;
        if (_pendingSeekSeconds is null && _player.State == VLCState.Ended) return false;
        if (!_ready || _pendingSeekSeconds is not null) return true;

        var observedMs = MediaTime;
        if (observedMs < 0) return true;
        if (_seekTarget is { } pending)
        {
            if (Math.Abs(observedMs / 1000.0 - pending) > 0.5) return true;
            _seekTarget = null;
        }
        (seconds, advancing) = _mediaClock.Sample(observedMs / 1000.0,
            Environment.TickCount64, _playbackRate, _player.State == VLCState.Playing);
        // With Duration 120, a sample of 121 that is not advancing becomes 120 and returns false,
        // signalling the end of playback.
        if (Duration > 0)
        {
            seconds = Math.Min(seconds, Duration);
            if (seconds >= Duration && !advancing) return false;
        }
        return true;
    }

    public DmxVideoReferenceWindow() : this([])
    {
    }

    /// <summary>
    /// outputOptions are appended to the fixed LibVLC options, and configurePlayer is applied to
    /// the player created here.
    /// </summary>
    internal DmxVideoReferenceWindow(string[] outputOptions, Action<LibVLCSharp.Shared.MediaPlayer>? configurePlayer = null)
    {
        InitializeComponent();
        PreviewKeyDown += Transport_KeyDown;
        _vlc = new LibVLC(["--no-video-title-show", "--audio-time-stretch", "--file-caching=100",
            "--avcodec-threads=1", .. outputOptions]);
        _configurePlayer = configurePlayer;
        CreatePlayer();
        InitializeSyncDiagnostics();
        _seekTimer.Tick += (_, _) => FlushSeek();
        _preparationTimer.Tick += (_, _) =>
        {
            if ((DateTime.UtcNow - _preparationStarted).TotalMilliseconds >= 150)
                PreparationStatus.Visibility = Visibility.Visible;
            // Audio preparation completes when the paused, rewound stream sits within 50 ms of the
            // opening position; any preparation still open after 30 s fails.
            if (_awaitingClock && _positioningPaused && _pendingSeekSeconds is null
                && _player.State == VLCState.Paused
                && Math.Abs(MediaTime / 1000.0 - _openingPosition) < .05) CompletePreparation();
            else if ((DateTime.UtcNow - _preparationStarted).TotalSeconds > 30)
                FailPreparation(DesktopText.Get("UI_Cannot_open_this_reference_media_b6c31e81"));
        };
        // Teardown detaches the surface, stops and disposes the player, then media, input and
        // stream, and disposes LibVLC last because the others were created from it.
        Closed += (_, _) =>
        {
            _closed = true;
            _seekTimer.Stop();
            _preparationTimer.Stop();
            _pendingSeekSeconds = null;
            _exactStream?.Cancel();
            VideoSurface.MediaPlayer = null;
            _player.Stop();
            _player.Dispose();
            _media?.Dispose();
            _exactInput?.Dispose();
            _exactStream?.Dispose();
            _vlc.Dispose();
        };
    }
    /// <summary>
    /// Handlers compare against the captured player so events from a replaced player are ignored.
    /// </summary>
    private void CreatePlayer()
    {
        var player = new LibVLCSharp.Shared.MediaPlayer(_vlc);
        _player = player;
        _configurePlayer?.Invoke(_player);
        VideoSurface.MediaPlayer = _player;

        // For a paused video with no queued seek, the first ready signal stops the wait, applies
        // the rate, pauses and reports SeekReady.
        void MarkVideoReady()
        {
            if (_closed || _player != player || _ready) return;
            _ready = true;
            if (!_audioOnly && !_running && _pendingSeekSeconds is null)
            {
                _awaitingClock = false;
                if (!ApplyPlaybackRate()) return;
                player.SetPause(true);
                SetPreparing(false);
                SeekReady?.Invoke(_openingPosition);
            }
        }

        // Recorded on the event's own thread for diagnostics, hence Interlocked.
        _player.TimeChanged += (_, e) =>
        {
            Interlocked.Exchange(ref _lastMediaReportMs, e.Time + (long)(_mediaOffset * 1000));
            Interlocked.Exchange(ref _lastMediaReportAt, Environment.TickCount64);
        };
        _player.Playing += (_, _) => DispatchInput(() =>
        {
            // Audio, or a file without a video track, is ready on Playing; otherwise a video
            // output must already exist.
            if (_audioOnly || player.VideoTrackCount == 0 || player.VoutCount > 0) MarkVideoReady();
        });
        _player.Vout += (_, e) => { if (e.Count > 0) DispatchInput(MarkVideoReady); };
        _player.Paused += (_, _) => DispatchInput(MarkVideoReady);
        _player.TimeChanged += (_, e) => DispatchInput(() =>
        {
            if (_closed || !_awaitingClock || _pendingSeekSeconds is not null
                || e.Time + _mediaOffset * 1000 < _openingPosition * 1000) return;
            if (!_audioOnly)
            {
                // Video stops waiting and pauses; _alignmentTarget holds it until a running
                // timeline reaches the later of the opening position and the decoded position.
                _awaitingClock = false;
                if (!ApplyPlaybackRate())
                {
                    SetPreparing(false);
                    return;
                }
                _alignmentTarget = Math.Max(_openingPosition, MediaTime / 1000.0);
                _player.SetPause(true);
                SetPreparing(false);
                LogSync("preparation_ready");
                SeekReady?.Invoke(_openingPosition);
            }
            else if (!_positioningPaused)
            {
                // The audio stream starts at the opening position, so the first report already
                // qualifies; the player is paused and rewound to the stream start, and the
                // preparation timer finishes the work.
                _ready = true;
                _positioningPaused = true;
                _player.SetPause(true);
                _player.Time = 0;
            }
        });
        // A seek past the end makes playback end; the wait is abandoned and SeekReady reports the
        // duration when it is known.
        _player.EndReached += (_, _) => DispatchInput(() =>
        {
            if (_closed || _player != player || !_awaitingClock
                || _pendingSeekSeconds is not null || player.State != VLCState.Ended) return;
            _awaitingClock = false;
            SetPreparing(false);
            LogSync("end_reached_while_seeking");
            SeekReady?.Invoke(Duration > 0 ? Duration : _openingPosition);
        });
        _player.LengthChanged += (_, e) => DispatchInput(() =>
        {
            if (_closed || _player != player) return;
            // Exact offset input exposes the selected window, not the asset.
            var duration = Math.Max(0, e.Length / 1000.0 + _mediaOffset);
            if (Math.Abs(Duration - duration) < .001) return;
            Duration = duration;
            DurationChanged?.Invoke(Duration);
        });
        _player.EncounteredError += (_, _) => DispatchInput(() =>
        {
            if (!_closed && _player == player)
                FailPreparation(DesktopText.Get("UI_Cannot_open_this_reference_media_b6c31e81"));
        });
    }

    /// <summary>
    /// Opens the file at position with the timeline stopped. Only .mp3 and .wav select audio mode,
    /// which hides the video surface and resizes the window.
    /// </summary>
    public void LoadVideo(string path, double position)
    {
        _preparationFailed = false;
        _videoAspect = null;
        var extension = Path.GetExtension(path);
        _audioOnly = extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase) ||
                     extension.Equals(".wav", StringComparison.OrdinalIgnoreCase);
        DesktopText.Set(this, "Title", DesktopText.Concat(_audioOnly ? DesktopText.Get("UI_Audio_reference_635f38aa") : DesktopText.Get("UI_Video_reference_9abc041e"), DesktopText.Get("UI_Media_Board_1a0a7e09")));
        VideoSurface.Visibility = _audioOnly ? Visibility.Collapsed : Visibility.Visible;
        AudioSurface.Visibility = _audioOnly ? Visibility.Visible : Visibility.Collapsed;
        UpdateVideoFrame();
        AudioFileName.Text = Path.GetFileName(path);
        if (_audioOnly) { MinHeight = 300; Height = 360; Width = 720; }
        _mediaPath = path;
        _requestedPosition = position;
        _ready = false;
        _running = false;
        OpenAt(position);
    }
    /// <summary>
    /// Only rates .25, .5, .75 and 1 are accepted; any other throws. A rate change forces a seek,
    /// and so does resuming after a paused video was repositioned in place.
    /// </summary>
    public void Synchronize(double seconds, bool running, double duration, bool seek = false, double playbackRate = 1)
    {
        if (_closed) return;
        if (playbackRate is not (.25 or .5 or .75 or 1)) throw new ArgumentOutOfRangeException(nameof(playbackRate));
        if (_playbackRate != playbackRate)
        {
            _playbackRate = playbackRate;
            if (_ready && !_awaitingClock && !ApplyPlaybackRate()) return;
            seek = true;
        }
        // The upper bound applies only once a duration is known.
        _requestedPosition = Math.Clamp(seconds, 0, Duration > 0 ? Duration : double.MaxValue);
        if (_audioDiagnostic is not null) LogSync("cursor_update");
        if (running && !_running && _resumeRequiresSeek) seek = true;
        if (seek) QueueSeek(_requestedPosition);
        if (_running != running)
        {
            _running = running;
            _mediaClock.Reset(_requestedPosition);
            // With the player idle and no alignment pending, play and pause map straight to
            // unmute-resume or mute-pause; otherwise the preparation path decides when to resume.
            if (_ready && !_awaitingClock && _pendingSeekSeconds is null && _alignmentTarget is null)
            {
                _prepared = false;
                _player.Mute = !running;
                _player.SetPause(!running);
            }
        }
        if (_alignmentTarget is { } target && running && seconds >= target)
        {
            _alignmentTarget = null;
            _player.SetPause(false);
            _player.Mute = false;
            LogSync("alignment_release");
        }
        _updating = true;
        try
        {
            PositionSlider.Maximum = Math.Max(.1, duration);
            // The value is left alone while the user drags the slider.
            if (!PositionSlider.IsMouseCaptureWithin) PositionSlider.Value = seconds;
        }
        finally { _updating = false; }
        PlayPause.Content = running ? "\ue769" : "\ue768";
        DesktopText.Set(PlayPause, "ToolTip", running ? DesktopText.Get("UI_Pause_858e4ba7") : DesktopText.Get("UI_Play_436e6101"));
        TimeLabel.Text = $"{TimeSpan.FromSeconds(seconds):mm\\:ss\\.f} / {TimeSpan.FromSeconds(duration):mm\\:ss\\.f}";
    }

    /// <summary>
    /// Each call restarts the 80 ms timer, so rapid requests collapse into one FlushSeek with the
    /// last target: three calls 30 ms apart flush once, 80 ms after the third.
    /// </summary>
    private void QueueSeek(double seconds)
    {
        if (_preparationFailed) return;
        _seekNumber++;
        LogSync("seek_requested", $"target_ms={seconds * 1000:R}");
        _alignmentTarget = null;
        // A prepared preroll is kept so FlushSeek can reuse it if the target is unchanged.
        if (!_prepared) _exactStream?.Cancel();
        _player.Mute = true;
        _player.SetPause(true);
        SetPreparing(true);
        if (_mediaPath is not null) SeekPreparing?.Invoke();
        _pendingSeekSeconds = seconds;
        _seekTimer.Stop();
        _seekTimer.Start();
    }

    private void FlushSeek()
    {
        _seekTimer.Stop();
        if (_closed || _media is null || _pendingSeekSeconds is not { } pending) return;
        _pendingSeekSeconds = null;
        // A running timeline uses the latest requested position, since the clock moved during the
        // debounce.
        if (_running) pending = _requestedPosition;
        // A ready, paused video is moved in place without reopening, and the next resume must seek
        // again.
        if (!_audioOnly && !_running && _ready && _player.State is VLCState.Playing or VLCState.Paused)
        {
            _awaitingClock = false;
            _resumeRequiresSeek = true;
            _player.SetPause(true);
            _player.Mute = true;
            // Move the visible decoder immediately.
            _player.Time = (long)(pending * 1000);
            SetPreparing(false);
            SeekReady?.Invoke(pending);
            return;
        }
        // A preroll already within 1 ms of the target is reused; _awaitingClock is set because
        // CompletePreparation requires it.
        if (_prepared && Math.Abs(pending - _openingPosition) < .001)
        {
            _awaitingClock = true;
            CompletePreparation();
            return;
        }
        try { OpenAt(pending); }
        catch (Exception error) { FailPreparation(error.Message); }
    }
    /// <summary>
    /// Stopping before incrementing _inputGeneration makes callbacks raised by the old media stale.
    /// </summary>
    private void OpenAt(double seconds)
    {
        if (_mediaPath is null) return;
        _alignmentTarget = null;
        _resumeRequiresSeek = false;
        _prepared = false;
        SetPreparing(true);
        SeekPreparing?.Invoke();
        _ready = false;
        _player!.Mute = true;
        _exactStream?.Cancel();
        _player.Stop();
        Interlocked.Increment(ref _inputGeneration);
        // Open/preroll a running clock at its current playback position.
        if (_running) seconds = _requestedPosition;
        // A known duration keeps the target at least 50 ms before the end: 200 s with Duration 120
        // gives 119.95.
        var target = Duration > 0 ? Math.Clamp(seconds, 0, Math.Max(0, Duration - .05)) : Math.Max(0, seconds);
        _seekTarget = null;
        _mediaClock.Reset(target);
        _openingPosition = target;
        Interlocked.Exchange(ref _lastMediaReportAt, -1);
        Interlocked.Exchange(ref _lastMediaReportMs, -1);
        _awaitingClock = true;
        _positioningPaused = false;
        LogSync("input_open");
        _media?.Dispose();
        _exactInput?.Dispose();
        _exactInput = null;
        _exactStream?.Dispose();
        _exactStream = null;
        // Audio decodes from a stream beginning at target, so start-time becomes 0 and MediaTime
        // adds target back; video starts the file at start-time=target.
        _mediaOffset = _audioOnly ? target : 0;
        if (_audioOnly)
        {
            _exactStream = new ExactReferenceAudioStream(_mediaPath, target);
            _exactInput = new StreamMediaInput(_exactStream);
            _media = new Media(_vlc, _exactInput);
            _media.AddOption(":demux=wav");
        }
        else _media = new Media(_vlc, _mediaPath, FromType.FromPath);
        if (_audioOnly) _media.AddOption(":no-video");
        // The round-trip format with the invariant culture writes a '.' decimal point whatever the
        // UI culture.
        _media.AddOption(":start-time=" + (target - _mediaOffset).ToString("R", CultureInfo.InvariantCulture));
        // Media opens at rate 1; the chosen rate is applied when preparation ends.
        _media.AddOption(":rate=1");
        if (!_audioOnly && !_running) _media.AddOption(":start-paused");
        _player.SetRate(1);
        _player.Play(_media);
    }

    private void Transport_KeyDown(object sender, KeyEventArgs e)
    {
        // The key is marked handled even when repeated or when Play is disabled, so it never
        // reaches the focused control.
        if (e.Handled || e.Key != Key.Space || Keyboard.Modifiers != ModifierKeys.None
            || DmxEditorWindow.IsEditingInput(Keyboard.FocusedElement as DependencyObject)) return;
        e.Handled = true;
        if (!e.IsRepeat && PlayPause.IsEnabled) PlayPause_Click(sender, e);
    }

    private bool ApplyPlaybackRate()
    {
        // LibVLC's SetRate returns 0 on success; any other result pauses the player and fails
        // preparation.
        if (_player!.SetRate((float)_playbackRate) == 0) return true;
        _player.SetPause(true);
        FailPreparation(DesktopText.Get("DMX_PreviewRateMediaError"));
        return false;
    }

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (_running) PauseRequested?.Invoke();
        else PlayRequested?.Invoke();
    }
    private void Stop_Click(object sender, RoutedEventArgs e) => StopRequested?.Invoke();
    private void PositionChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only user moves reach the owner; Synchronize's own updates are suppressed through
        // _updating.
        if (!_updating) SeekRequested?.Invoke(e.NewValue);
    }
}
