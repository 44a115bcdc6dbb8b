/*
 * Plays videos through LibVLC with one MediaPlayer per started clip, kept in _clips in start
 * order. The last clip is the current one and the one attached to the secondary window. Fades
 * change only sound: each clip has a Gain from 0 to 1 and an optional Ramp. A 50 ms
 * DispatcherTimer moves every ramp on, sets player volume to 100 × _volume × Gain, and starts a
 * segment's fade-out near its end. Clips leave only through Close, which stops and disposes the
 * player and hands the window to the next newest clip, the image or the idle visual.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;

namespace SoundBoard.App.Services;

/// <summary>
/// Plays videos with LibVLC, one player per clip, the newest drawn in the secondary window; shows
/// images, text and the idle visual there too. Fades ramp the player volume.
/// </summary>
public class VideoService : IVideoService
{
    /// <summary>
    /// End is the segment's stop second, with 0 meaning the file's end; FadeOut is the length of
    /// the automatic fade before it. FadingOut makes that automatic fade start only once. Ramp
    /// holds a running gain fade: start gain, target, UTC start, length and an action to run when
    /// it completes.
    /// </summary>
    private sealed class Clip(string filePath, MediaPlayer player, double end, double fadeOut)
    {
        public string FilePath { get; } = filePath;
        public MediaPlayer Player { get; } = player;
        public double End { get; } = end;
        public double FadeOut { get; } = fadeOut;
        public bool FadingOut { get; set; }
        public double Gain { get; set; } = 1;
        public (double From, double To, DateTime Start, double Seconds, Action? Done)? Ramp { get; set; }
    }

    private readonly ISecondaryWindowService _secondaryWindow;
    private readonly DispatcherTimer _timer;
    private readonly List<Clip> _clips = [];
    private LibVLC? _libVLC;
    /// <summary>
    /// Handed out by GetMediaPlayer while no clip exists; created once and reused after that.
    /// </summary>
    private MediaPlayer? _spare;
    private double _volume = 1;
    /// <summary>
    /// When set, an incoming clip with a fade-in fades the older clips out over the same time
    /// instead of cutting them.
    /// </summary>
    private bool _videoToVideoCrossfade;
    /// <summary>
    /// True while an image fills the window. Close then detaches the video instead of attaching the
    /// next clip or the idle visual.
    /// </summary>
    private bool _imageShown;
    // The output opens on its own only where a second screen exists, so it never covers the main window.
    private bool _outputEnabled;

    public VideoService(ISecondaryWindowService secondaryWindow)
    {
        _secondaryWindow = secondaryWindow;
        _outputEnabled = secondaryWindow.GetAvailableScreens().Count > 1;
        // Bound to the application's dispatcher, so ticks run on the UI thread beside Ended and
        // Close. It falls back to the current thread's dispatcher when there is no Application.
        _timer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
        _timer.Tick += (_, _) => OnTick();
    }

    public event Action? MediaEnded;

    /// <summary>
    /// Initialises LibVLC on first use only, then returns the same instance.
    /// </summary>
    private LibVLC LibVLC
    {
        get
        {
            if (_libVLC is not null) return _libVLC;
            Core.Initialize();
            return _libVLC = new LibVLC();
        }
    }

    private Clip? Current => _clips.LastOrDefault();

    public void PlayVideo(string filePath) => PlayVideo(filePath, 0, 0, 0, 0, false);

    public void PlayVideo(string filePath, double startTime, double endTime, double fadeInDuration, double fadeOutDuration)
        => PlayVideo(filePath, startTime, endTime, fadeInDuration, fadeOutDuration, false);

    public void PlayVideo(string filePath, double startTime, double endTime, double fadeInDuration, double fadeOutDuration, bool allowOverlap)
    {
        if (!allowOverlap)
        {
            // A clip fading out, to a stop or a pause, finishes its fade beside the new one.
            foreach (var old in _clips.Where(c => c.Ramp?.To != 0).ToList())
            {
                // With crossfade on and a fade-in given, an old clip ramps to 0 over the incoming
                // fade-in and is closed when the ramp ends. Otherwise it is closed at once.
                if (_videoToVideoCrossfade && fadeInDuration > 0) Fade(old, 0, fadeInDuration, () => Close(old));
                else Close(old);
            }
        }
        var options = new List<string>();
        // The LibVLC start and stop options take seconds. Invariant culture keeps a dot as the
        // decimal separator, so 12.5 gives ":start-time=12.5" on any locale.
        if (startTime > 0) options.Add(":start-time=" + startTime.ToString(CultureInfo.InvariantCulture));
        if (endTime > 0) options.Add(":stop-time=" + endTime.ToString(CultureInfo.InvariantCulture));
        using var media = new Media(LibVLC, new Uri(filePath), options.ToArray());
        // An endTime of 0 adds no stop option, and OnTick then takes the player's Length as the
        // end.
        var clip = new Clip(filePath, new MediaPlayer(LibVLC), endTime, fadeOutDuration);
        // LibVLC raises this on its own thread, where the player must not be touched.
        clip.Player.EndReached += (_, _) => Application.Current?.Dispatcher.BeginInvoke(() => Ended(clip));
        // Added before the fade and the attach, so the new clip is Current from here on.
        _clips.Add(clip);
        if (fadeInDuration > 0)
        {
            // The clip starts silent and rises to gain 1 over the fade-in; ApplyVolume below
            // therefore sets volume 0 first.
            clip.Gain = 0;
            Fade(clip, 1, fadeInDuration, null);
        }
        ApplyVolume(clip);
        ShowOutput();
        _imageShown = false;
        _secondaryWindow.AttachMediaPlayer(clip.Player);
        clip.Player.Play(media);
        // The rate comes from the run being started, or 1 when there is none.
        clip.Player.SetRate((float)(MediaExecution.Starting.Value?.PlaybackRate ?? 1));
        _timer.Start();
    }

    public void PlayImage(string filePath) => ShowImageVisual(filePath);

    public void ShowImageVisual(string filePath)
    {
        ShowOutput();
        _imageShown = true;
        _secondaryWindow.ShowImage(filePath);
    }

    public void SetPersistentImage(string filePath) => _secondaryWindow.SetPersistentImage(filePath);

    public void ShowTextOverlay(string text) => _secondaryWindow.SetTextOverlay(text);

    /// <summary>
    /// Only the current clip is paused or resumed; older clips still in _clips are untouched.
    /// </summary>
    public void Pause() => Current?.Player.SetPause(true);
    public void Resume() => Current?.Player.SetPause(false);

    public void Stop()
    {
        foreach (var clip in _clips.ToList()) Close(clip);
    }

    public void StopByFilePath(string filePath)
    {
        foreach (var clip in _clips.Where(c => c.FilePath == filePath).ToList()) Close(clip);
    }

    /// <summary>The persistent image, else black; nothing while the output is closed.</summary>
    public void ShowIdleVisual()
    {
        _imageShown = false;
        // With the output closed nothing is drawn, but the image flag is cleared anyway.
        if (_secondaryWindow.IsVisible) _secondaryWindow.ShowBlackScreen();
    }

    public void SetPosition(double positionSeconds)
    {
        if (Current is { } clip) clip.Player.Time = (long)(positionSeconds * 1000);
    }

    public void SetPositionByFilePath(string filePath, double positionSeconds)
    {
        // Every clip of that file is moved, not just the current one.
        foreach (var clip in _clips.Where(c => c.FilePath == filePath)) clip.Player.Time = (long)(positionSeconds * 1000);
    }

    /// <summary>
    /// Player length and time are milliseconds; negative values are clamped to 0 before the
    /// conversion to seconds.
    /// </summary>
    public double GetDuration() => Math.Max(0, Current?.Player.Length ?? 0) / 1000.0;
    public double GetPosition() => Math.Max(0, Current?.Player.Time ?? 0) / 1000.0;

    public IReadOnlyList<ActiveAudioTrackInfo> GetActiveAudioTracks()
        => _clips.Select(c => new ActiveAudioTrackInfo(c.FilePath, c.Player.Time / 1000.0, c.Player.Length / 1000.0)).ToList();

    public void SetVolume(double volume)
    {
        _volume = volume;
        // Only the master volume changes. Each clip keeps its Gain, so a clip in mid-fade
        // continues relative to the new master.
        _clips.ForEach(ApplyVolume);
    }

    public void CrossfadeOut(double duration)
    {
        // Fades the current clip only; its Close then hands the window to the next newest clip.
        if (Current is { } clip) Fade(clip, 0, duration, () => Close(clip));
    }

    public void SetVideoToVideoCrossfade(bool isActive) => _videoToVideoCrossfade = isActive;
    public bool IsVideoToVideoCrossfade() => _videoToVideoCrossfade;

    public void CloseSecondaryScreenOnly()
    {
        // Clearing the flag also stops later plays from reopening the output, since ShowOutput
        // checks it.
        _outputEnabled = false;
        _secondaryWindow.Close();
    }

    public void EnableSecondaryScreenDuringPlayback()
    {
        _outputEnabled = true;
        if (Current is { } clip)
        {
            ShowOutput();
            _secondaryWindow.AttachMediaPlayer(clip.Player);
        }
    }

    /// <summary>With no video left, the picture an audio button showed gives way to the idle visual.</summary>
    public void OnAudioPlaybackStopped()
    {
        if (_clips.Count == 0) ShowIdleVisual();
    }

    /// <summary>
    /// The current clip's player, otherwise the single spare player.
    /// </summary>
    public MediaPlayer GetMediaPlayer() => Current?.Player ?? (_spare ??= new MediaPlayer(LibVLC));

    /// <summary>Fades the clips of a file to silence, then runs <paramref name="done"/> on the UI thread.</summary>
    public bool FadeByFilePath(string filePath, double seconds, Action done)
    {
        var clips = _clips.Where(c => c.FilePath == filePath).ToList();
        // Only the first clip's fade carries done, so it runs once however many clips share the
        // file. With no clips it never runs, and false is returned.
        foreach (var clip in clips) Fade(clip, 0, seconds, ReferenceEquals(clip, clips[0]) ? done : null);
        return clips.Count > 0;
    }

    /// <summary>A clip silenced by a fade comes back at full volume when resumed.</summary>
    public void SetPaused(string filePath, bool paused)
    {
        foreach (var clip in _clips.Where(c => c.FilePath == filePath))
        {
            clip.Player.SetPause(paused);
            if (paused) continue;
            clip.Gain = 1;
            ApplyVolume(clip);
        }
    }

    /// <summary>
    /// A clip ramping to 0 counts as no longer running, even though it stays in _clips until its
    /// fade ends.
    /// </summary>
    public bool IsRunning(string filePath) => _clips.Any(c => c.FilePath == filePath && c.Ramp?.To != 0);

    private void ShowOutput()
    {
        // Screen 1 is used when a second screen exists, otherwise screen 0.
        if (_outputEnabled && !_secondaryWindow.IsVisible)
            _secondaryWindow.Open(_secondaryWindow.GetAvailableScreens().Count > 1 ? 1 : 0);
    }

    private void Fade(Clip clip, double to, double seconds, Action? done)
    {
        // The ramp starts from the clip's present gain, so a new fade begun mid-fade continues
        // without a jump. Seconds is held at 0.01 or more, so the tick's division never divides by
        // zero.
        clip.Ramp = (clip.Gain, to, DateTime.UtcNow, Math.Max(0.01, seconds), done);
        _timer.Start();
    }

    /// <summary>
    /// For example, master 0.8 with gain 0.5 gives player volume 40.
    /// </summary>
    private void ApplyVolume(Clip clip) => clip.Player.Volume = (int)Math.Round(100 * _volume * clip.Gain);

    /// <summary>Moves the volume ramps on and fades a clip out before the end of its segment.</summary>
    private void OnTick()
    {
        foreach (var clip in _clips.ToList())
        {
            if (clip.Ramp is { } ramp)
            {
                // Progress is elapsed time over ramp length, capped at 1. A 2-second ramp from 0
                // to 1 is at gain 0.25 after 0.5 s.
                var progress = Math.Min(1, (DateTime.UtcNow - ramp.Start).TotalSeconds / ramp.Seconds);
                clip.Gain = ramp.From + (ramp.To - ramp.From) * progress;
                ApplyVolume(clip);
                if (progress < 1) continue;
                // The ramp is cleared before Done runs, because Done may close the clip or start
                // another fade on it.
                clip.Ramp = null;
                ramp.Done?.Invoke();
                // A clip with a ramp skips the end check on this tick.
                continue;
            }
            // The end in seconds is the segment stop when set, otherwise the file length.
            var end = clip.End > 0 ? clip.End : clip.Player.Length / 1000.0;
            var position = clip.Player.Time / 1000.0;
            // For example, with end 60 and FadeOut 5, from position 55 on a fade of 60 − position
            // seconds (at least 0.05) starts, once.
            if (!clip.FadingOut && clip.FadeOut > 0 && end > 0 && position >= end - clip.FadeOut)
            {
                clip.FadingOut = true;
                Fade(clip, 0, Math.Max(0.05, end - position), null);
            }
        }
        // The timer stops only with no clips left; clips without ramps keep it running for the end
        // check.
        if (_clips.Count == 0) _timer.Stop();
    }

    private void Ended(Clip clip)
    {
        // The end event arrives via the dispatcher, and by then the clip may already have been
        // closed by a stop or a fade.
        if (!_clips.Contains(clip)) return;
        // Only the current clip's end raises MediaEnded; an older clip's end just closes it.
        bool wasCurrent = ReferenceEquals(clip, Current);
        Close(clip);
        if (wasCurrent) MediaEnded?.Invoke();
    }

    /// <summary>Unless an image is up, the newest clip left takes the window, else the idle visual does.</summary>
    private void Close(Clip clip)
    {
        // Removed first, so Current below already names the next clip.
        _clips.Remove(clip);
        clip.Player.Stop();
        if (_imageShown) _secondaryWindow.DetachMediaPlayer();
        else if (Current is { } next) _secondaryWindow.AttachMediaPlayer(next.Player);
        else ShowIdleVisual();
        // Disposed last, after the window has been given another player or the idle visual.
        clip.Player.Dispose();
    }
}
