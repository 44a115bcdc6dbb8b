/*
 * Plays a reference video or audio file in LibVLC so that it follows a timeline owned by another
 * window. That owner drives the window through LoadVideo and repeated Synchronize calls, and it
 * reads the media position back through TryGetPlaybackClock. The transport controls only raise
 * request events; nothing changes here until the owner answers with Synchronize. Seeks are
 * debounced by a timer. A seek either moves the paused player in place or reopens the media at a
 * start time. After reopening, the player holds paused and muted until the owner's timeline
 * catches up with the media.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using SoundBoard.App.Services;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace SoundBoard.App.Views
{
    public partial class DmxVideoReferenceWindow : Window
    {
        /// <summary>
        /// Used with EnableMenuItem in OnSourceInitialized to grey out an item of the window's
        /// system menu.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern nint GetSystemMenu(nint window, bool revert);

        [DllImport("user32.dll")]
        private static extern uint EnableMenuItem(nint menu, uint item, uint flags);
        /// <summary>
        /// If the aspect ratio is still unknown, the frame is recomputed so that it can pick up the
        /// player's size now.
        /// </summary>
        public void SetTimelineBackground(Brush brush)
        {
            VideoBackground.Background = brush;
            if (!_audioOnly && _videoAspect is null) UpdateVideoFrame();
        }
        private void VideoBackground_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateVideoFrame();
        /// <summary>
        /// Letterboxes the video surface inside VideoBackground. For example, an 800x600 area at
        /// 16:9 gives a width of min(800, 1066.7) = 800 and a height of min(600, 450) = 450.
        /// </summary>
        private void UpdateVideoFrame()
        {
            if (_closed || _audioOnly || _player is null) return;
            if (_videoAspect is null)
            {
                uint width = 0, height = 0;
                // The aspect ratio is cached only after the player reports a non-zero size. Until
                // then the 16:9 fallback is used and the read is retried on every call.
                if (_player.Size(0, ref width, ref height) && width > 0 && height > 0)
                    _videoAspect = (double)width / height;
            }
            double aspect = _videoAspect ?? 16.0 / 9.0;
            double availableWidth = VideoBackground.ActualWidth;
            double availableHeight = VideoBackground.ActualHeight;
            // The area has no size before layout, and dividing by it would produce a meaningless
            // frame.
            if (availableWidth <= 0 || availableHeight <= 0) return;
            VideoSurface.Width = Math.Min(availableWidth, availableHeight * aspect);
            VideoSurface.Height = Math.Min(availableHeight, availableWidth / aspect);
        }
        /// <summary>
        /// Reset to null by LoadVideo so that each new file measures its own aspect ratio.
        /// </summary>
        private double? _videoAspect;
        private double _playbackRate = 1.0;
        private readonly ReferencePlaybackClock _mediaClock = new();

        public void CloseFromEditor()
        {
            // Setting _allowClose lets this Close get past the cancel in OnClosing.
            if (_closed) return;
            _allowClose = true;
            Close();
        }
        private bool _allowClose;
        
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Closing is cancelled unless it comes through CloseFromEditor, so the user cannot
            // close the window directly.
            if (!_allowClose)
            { e.Cancel = true; }
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var menu = GetSystemMenu(new System.Windows.Interop.WindowInteropHelper(this).Handle, false);
            if (menu != IntPtr.Zero) EnableMenuItem(menu, 0xF060, 0x1);
        }

        public double Duration { get; private set; }
        public event Action? PlayRequested;
        public event Action? PauseRequested;
        public event Action? StopRequested;
        public event Action<double>? SeekRequested;
        public event Action<double>? DurationChanged;
        public event Action<string>? Failed;
        public event Action? SeekPreparing;
        public event Action<double>? SeekReady;
        /// <summary>
        /// Returns false when there is no live clock: the window is closed, no media is loaded, the
        /// transport is stopped, or playback has ended with no seek pending. While the player is
        /// opening or a seek is pending, it returns true with the requested position and advancing
        /// set to false.
        /// </summary>
        public bool TryGetPlaybackClock(out double seconds, out bool advancing)
        {
            seconds = _requestedPosition; advancing = false;
            if (_closed || _media is null || !_running) return false;
            if (_pendingSeekSeconds is null && _player.State == VLCState.Ended) return false;
            if (!_ready || _pendingSeekSeconds is not null) return true;
            long ms = _player.Time;
            if (ms < 0) return true;
            // A position more than half a second away from the seek target is still pre-seek, so
            // the requested position is kept instead.
            if (_seekTarget is double target)
            {
                if (Math.Abs(ms / 1000.0 - target) > 0.5) return true;
                _seekTarget = null;
            }
            (seconds, advancing) = _mediaClock.Sample(ms / 1000.0, Environment.TickCount64, _playbackRate, _player.State == VLCState.Playing);
            // The clock is clamped to Duration. At the end it returns false once it stops
            // advancing, so the caller sees playback as finished.
            if (Duration > 0)
            {
                seconds = Math.Min(seconds, Duration);
                if (seconds >= Duration && !advancing) return false;
            }
            return true;
        }
        private readonly LibVLC _vlc;
        private MediaPlayer? _player;
        private readonly Action<MediaPlayer>? _configurePlayer;
        private Media? _media;
        private string? _mediaPath;
        /// <summary>
        /// Debounces seeks. Each restart delays FlushSeek by 80 ms, so only the last of a burst of
        /// requests is applied.
        /// </summary>
        private readonly DispatcherTimer _seekTimer = new() { Interval = TimeSpan.FromMilliseconds(80) };
        private bool _awaitingClock, _resumeRequiresSeek;
        private double _openingPosition;
        private bool _updating, _running, _closed, _ready, _audioOnly;
        private double _requestedPosition;
        /// <summary>
        /// _pendingSeekSeconds holds a queued seek not yet flushed. _alignmentTarget is the
        /// timeline position at which a reopened, paused player may resume.
        /// </summary>
        private double? _seekTarget, _pendingSeekSeconds, _alignmentTarget;
        public DmxVideoReferenceWindow() : this(Array.Empty<string>()) { }

        internal DmxVideoReferenceWindow(string[] outputOptions, Action<MediaPlayer>? configurePlayer = null)
        {
            InitializeComponent();
            PreviewKeyDown += Transport_KeyDown;
            _vlc = new LibVLC(new[] { "--no-video-title-show", "--audio-time-stretch", "--file-caching=100", "--avcodec-threads=1" }
                .Concat(outputOptions).ToArray());
            _configurePlayer = configurePlayer;
            CreatePlayer();
            _seekTimer.Tick += (_, _) => FlushSeek();
            // _closed is set first so that callbacks already queued on the dispatcher return early
            // instead of touching disposed objects.
            Closed += (_, _) => { _closed = true; _seekTimer.Stop(); _pendingSeekSeconds = null; VideoSurface.MediaPlayer = null; _player.Stop(); _player.Dispose(); _media?.Dispose(); _vlc.Dispose(); };
        }
        /// <summary>
        /// The LibVLC events arrive off the UI thread, so each handler is marshalled through
        /// Dispatcher.BeginInvoke. Each handler then checks _player == player so that events from a
        /// replaced player are ignored.
        /// </summary>
        private void CreatePlayer()
        {
            var player = new MediaPlayer(_vlc);
            _player = player;
            _configurePlayer?.Invoke(player);
            VideoSurface.MediaPlayer = player;
            player.Playing   += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                if (_closed || _player != player) return;
                // When the media has video, opening is complete only after a video output exists.
                // Otherwise the Vout handler completes it.
                if (_audioOnly || player.VideoTrackCount == 0 || player.VoutCount > 0) OpeningComplete(player);
            });
            player.Vout      += (_, e) => { if (e.Count > 0) Dispatcher.BeginInvoke(() => OpeningComplete(player)); };
            player.Paused    += (_, _) => Dispatcher.BeginInvoke(() => OpeningComplete(player));
            player.TimeChanged += (_, e) => Dispatcher.BeginInvoke(() =>
            {
                if (_closed || _player != player || !_awaitingClock) return;
                // The handler waits until the decoded time reaches the opening position. Earlier
                // ticks can come from before the start-time takes effect.
                if (_pendingSeekSeconds != null || e.Time < _openingPosition * 1000)
                {
                    return;
                }
                _awaitingClock = false;
                if (!ApplyPlaybackRate()) return;
                // The player pauses where it actually is, possibly past the opening position.
                // Synchronize unpauses it once the timeline reaches that point.
                _alignmentTarget = Math.Max(_openingPosition, player.Time / 1000.0);
                player.SetPause(true);
                SeekReady?.Invoke(_openingPosition);
            });
            player.EndReached += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                // If the media ends while still opening (a start position at or past the end), the
                // handler reports ready at the end so the caller is not left waiting.
                if (!_closed && _player == player && _awaitingClock && _pendingSeekSeconds is null && player.State == VLCState.Ended)
                {
                    _awaitingClock = false; SeekReady?.Invoke(Duration > 0 ? Duration : _openingPosition);
                }
            });
            player.LengthChanged += (_, e) => Dispatcher.BeginInvoke(() =>
            {
                if (_closed || _player != player) return;
                var seconds = Math.Max(0, e.Length / 1000.0);
                // Changes under 1 ms are ignored so that DurationChanged does not fire on jitter.
                if (Math.Abs(Duration - seconds) < 0.001) return;
                Duration = seconds;
                DurationChanged?.Invoke(Duration);
            });
            player.EncounteredError += (_, _) => Dispatcher.BeginInvoke(() => { if (!_closed && _player == player) Failed?.Invoke(DesktopText.Get("UI_Cannot_open_this_reference_media_b6c31e81")); });
        }

        /// <summary>
        /// Runs at most once per open because of _ready. If a seek was queued during opening, the
        /// debounce timer is restarted so the seek flushes now that the player can accept it.
        /// </summary>
        private void OpeningComplete(MediaPlayer player)
        {
            if (_closed || _player != player || _ready) return;
            _ready = true;
            if (_pendingSeekSeconds is not null)
            {
                _seekTimer.Stop(); _seekTimer.Start();
                return;
            }
            // When the transport is stopped, opening ends here paused at the start position. When
            // it is running, the TimeChanged handler finishes the alignment instead.
            if (!_running)
            {
                _awaitingClock = false;
                if (!ApplyPlaybackRate()) return;
                player.SetPause(true);
                SeekReady?.Invoke(_openingPosition);
            }
        }

        public void LoadVideo(string path, double position)
        {
            _videoAspect = null;
            // The file is treated as audio-only purely by its .mp3 or .wav extension. For those
            // files the video surface is hidden and VLC is told not to decode video.
            _audioOnly = Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase)
                      || Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase);
            DesktopText.Set(this, "Title", DesktopText.Concat(_audioOnly ? DesktopText.Get("UI_Audio_reference_635f38aa") : DesktopText.Get("UI_Video_reference_9abc041e"), DesktopText.Get("UI_Media_Board_1a0a7e09")));
            VideoSurface.Visibility = _audioOnly ? Visibility.Collapsed : Visibility.Visible;
            AudioSurface.Visibility = _audioOnly ? Visibility.Visible : Visibility.Collapsed;
            UpdateVideoFrame();
            AudioFileName.Text = Path.GetFileName(path);
            if (_audioOnly) { MinHeight = 180; Height = 220; Width = 620; }
            _mediaPath = path; _requestedPosition = position; _ready = false; _running = false; OpenAt(position);
        }
        public void Synchronize(double seconds, bool running, double duration, bool seek = false, double playbackRate = 1)
        {
            if (_closed) return;
            // Only these four rates are accepted. Any other value throws before any state changes.
            if (playbackRate is not (0.25 or 0.5 or 0.75 or 1)) throw new ArgumentOutOfRangeException(nameof(playbackRate));
            if (_playbackRate != playbackRate)
            {
                _playbackRate = playbackRate;
                // If the player is still opening, the new rate is applied later by the opening
                // handlers. A rate change always forces a seek so that position and rate stay
                // together.
                if (_ready && !_awaitingClock && !ApplyPlaybackRate()) return;
                seek = true;
            }
            // Before the duration is known, only the lower bound applies.
            _requestedPosition = Math.Clamp(seconds, 0, Duration > 0 ? Duration : double.MaxValue);
            // A paused in-place seek leaves the player muted and paused. Resuming therefore
            // reopens the media at the current position.
            if (running && !_running && _resumeRequiresSeek) seek = true;
            if (seek) QueueSeek(_requestedPosition);
            // The pause state is toggled directly only when the player is stable. While opening,
            // seeking or aligning, the handlers decide when to unpause.
            if (_running != running) { _running = running; _mediaClock.Reset(_requestedPosition); if (_ready && !_awaitingClock && _pendingSeekSeconds is null && _alignmentTarget is null) _player.SetPause(!running); }
            // Alignment ends when the running timeline reaches the media's actual position. For
            // example, if the media opened paused at 12.3 s, it stays silent until the timeline
            // passes 12.3 and then plays with sound.
            if (_alignmentTarget is double target && running && seconds >= target)
            {
                _alignmentTarget = null;
                _player.SetPause(false);
                _player.Mute = false;
            }
            // _updating stops PositionChanged from echoing this programmatic update back as a
            // SeekRequested. While the user is dragging, the slider value is left alone.
            _updating = true;
            try
            {
                PositionSlider.Maximum = Math.Max(0.1, duration);
                if (!PositionSlider.IsMouseCaptureWithin) PositionSlider.Value = seconds;
            }
            finally { _updating = false; }
            PlayPause.Content = running ? "\uE769" : "\uE768";
            DesktopText.Set(PlayPause, "ToolTip", running ? DesktopText.Get("UI_Pause_858e4ba7") : DesktopText.Get("UI_Play_436e6101"));
            TimeLabel.Text = $"{TimeSpan.FromSeconds(seconds):mm\\:ss\\.f} / {TimeSpan.FromSeconds(duration):mm\\:ss\\.f}";
        }
        private void QueueSeek(double seconds)
        {
            _alignmentTarget = null;
            // SeekPreparing is raised on every request, but only the last position within the
            // debounce interval is flushed.
            if (_mediaPath is not null) SeekPreparing?.Invoke();
            _pendingSeekSeconds = seconds;
            _seekTimer.Stop(); _seekTimer.Start();
        }
        private void FlushSeek()
        {
            _seekTimer.Stop();
            if (_closed || _media is null || _pendingSeekSeconds is not double seconds) return;
            _pendingSeekSeconds = null;
            // While running, the newest requested position is used and the media is reopened,
            // because the target moves on during the debounce delay.
            if (_running) seconds = _requestedPosition;
            else if (_ready && _player.State is VLCState.Playing or VLCState.Paused)
            {
                _awaitingClock = false;
                _resumeRequiresSeek = true;
                _player.SetPause(true);
                _player.Mute = true;
                // The target is kept at least 0.05 s before the end. For example, with Duration 10
                // a request for 12 s seeks to 9.95 s.
                double target = Duration > 0 ? Math.Clamp(seconds, 0, Math.Max(0, Duration - .05)) : Math.Max(0, seconds);
                _player.Time = (long)(target * 1000);
                SeekReady?.Invoke(target);
                return;
            }
            OpenAt(seconds);
        }

        /// <summary>
        /// Reopens the media from scratch at a start time rather than seeking. The player is muted
        /// and waits for _awaitingClock to clear before it reports SeekReady.
        /// </summary>
        private void OpenAt(double seconds)
        {
            if (_mediaPath is null) return;
            _alignmentTarget = null;
            _resumeRequiresSeek = !_running; _ready = false; _player.Mute = true; _player.Stop();
            if (_running) seconds = _requestedPosition;
            var target = Duration > 0
                ? Math.Clamp(seconds, 0, Math.Max(0, Duration - .05))
                : Math.Max(0, seconds);
            _seekTarget = null; _mediaClock.Reset(target); _openingPosition = target;
            _awaitingClock = true;
            _media?.Dispose();
            _media = new Media(_vlc, _mediaPath);
            if (_audioOnly) _media.AddOption(":no-video");
            // The start time is written in invariant round-trip format, so locale decimal
            // separators cannot corrupt the option.
            _media.AddOption(":start-time=" + target.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            _media.AddOption(":rate=1");
            if (!_running) _media.AddOption(":start-paused");
            // Media opens at rate 1. The chosen rate is applied by ApplyPlaybackRate once opening
            // finishes.
            _player.SetRate(1);
            _player.Play(_media);
        }

        private void Transport_KeyDown(object sender, KeyEventArgs e)
        {
            // Space acts as play/pause only without modifiers and outside text-editing inputs.
            // Auto-repeats are still marked handled so that they do not reach other controls.
            if (e.Handled || e.Key != Key.Space || Keyboard.Modifiers != ModifierKeys.None ||
                DmxEditorWindow.IsEditingInput(Keyboard.FocusedElement as DependencyObject)) return;
            e.Handled = true;
            if (!e.IsRepeat && PlayPause.IsEnabled) PlayPause_Click(sender, e);
        }

        private bool ApplyPlaybackRate()
        {
            // SetRate returning 0 means success. On failure the player is paused and Failed is
            // raised.
            if (_player.SetRate((float)_playbackRate) == 0) return true;
            _player.SetPause(true); Failed?.Invoke(DesktopText.Get("DMX_PreviewRateMediaError")); return false;
        }

        private void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            if (_running) PauseRequested?.Invoke(); else PlayRequested?.Invoke();
        }

        private void Stop_Click(object sender, RoutedEventArgs e) => StopRequested?.Invoke();

        private void PositionChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_updating) SeekRequested?.Invoke(e.NewValue);
        }
    }
}
