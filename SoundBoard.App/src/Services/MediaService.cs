using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;

namespace SoundBoard.App.Services;

/// <summary>
/// Plays a button's audio, video or image through the audio and video services and keeps the
/// current media. An audio button's action image and a button's overlay text follow their timings
/// on the output. A button starts under its run (<see cref="MediaButton.Execution"/>), set before
/// <see cref="PlayAsync"/>.
/// </summary>
public class MediaService : IMediaService
{
    private readonly IAudioService _audio;
    private readonly IVideoService _video;
    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private Playlist? _playlist;
    private DateTime _crossMediaCrossfadeUntil;
    private bool _ended = true;
    private TimedImagePlayback? _actionImage, _overlayText;
    private string? _shownImage, _shownText;

    public MediaService(IAudioService audio, IVideoService video)
    {
        _audio = audio;
        _video = video;
        _audio.PlaybackStopped += () => OnEnded(MediaType.Audio);
        _video.MediaEnded += () => OnEnded(MediaType.Video);
        _timer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => OnTick();
    }

    public event Action? MediaChanged;
    public event Action? MediaEnded;
    /// <summary>The current media's position in its file in seconds, not relative to the button's segment.</summary>
    public event Action<double>? PositionChanged;

    public MediaButton? CurrentMedia { get; private set; }

    /// <summary>True while a change between audio and video fades the outgoing media out.</summary>
    public bool IsCrossMediaCrossfade => DateTime.UtcNow < _crossMediaCrossfadeUntil;

    /// <summary>
    /// A media that does not overlap gives way to the next: faded over the playlist's mix time, or
    /// stopped when the other kind of media replaces it (the same kind is replaced by its service).
    /// A failure to start is thrown to the caller.
    /// </summary>
    public Task PlayAsync(MediaButton button)
    {
        if (!_ended && CurrentMedia is { MediaType: not MediaType.Image, EffectiveAllowOverlap: false } previous
            && !ReferenceEquals(previous, button) && !button.EffectiveAllowOverlap && button.MediaType != MediaType.Image)
        {
            var fade = _playlist?.IsMixOnTransitionEnabled == true
                ? previous.FadeOutDuration > 0 ? previous.FadeOutDuration : _playlist.CrossfadeDuration
                : 0;
            if (fade > 0 && previous.MediaType == MediaType.Audio) _audio.CrossfadeOut(fade);
            else if (fade > 0) _video.CrossfadeOut(fade);
            else if (previous.MediaType != button.MediaType) StopButtonMedia(previous);
            if (fade > 0 && previous.MediaType != button.MediaType) _crossMediaCrossfadeUntil = DateTime.UtcNow.AddSeconds(fade);
        }
        _actionImage?.Cancel();
        _overlayText?.Cancel();
        if (_shownImage is not null && button.MediaType == MediaType.Audio) _video.ShowIdleVisual();
        _shownImage = null;
        MediaExecution.Starting.Value = button.Execution;
        try
        {
            switch (button.MediaType)
            {
                case MediaType.Audio:
                    _audio.Play(button.FilePath, button.StartTime, button.EndTime, button.FadeInDuration, button.FadeOutDuration, button.EffectiveAllowOverlap);
                    break;
                case MediaType.Video:
                    _video.PlayVideo(button.FilePath, button.StartTime, button.EndTime, button.FadeInDuration, button.FadeOutDuration, button.EffectiveAllowOverlap);
                    break;
                default:
                    _video.PlayImage(button.FilePath);
                    break;
            }
        }
        finally
        {
            MediaExecution.Starting.Value = null;
        }
        _actionImage = button.MediaType == MediaType.Audio ? new TimedImagePlayback(button) : null;
        _overlayText = button.MediaType == MediaType.Image ? null : new TimedImagePlayback(button, button.OverlayText, button.TextStartSeconds, button.TextDurationSeconds);
        _ended = button.MediaType == MediaType.Image;
        UpdateCurrentMedia(button);
        _timer.Start();
        return Task.CompletedTask;
    }

    /// <summary>Stops all audio and video and shows the idle visual.</summary>
    public void Stop()
    {
        _audio.Stop();
        _audio.StopAllOverlapTracks();
        _video.Stop();
        _actionImage?.Cancel();
        _overlayText?.Cancel();
        _ended = true;
        _video.ShowIdleVisual();
    }

    public void Pause()
    {
        if (CurrentMedia is { } button) SetPaused(button, true);
    }

    public void Resume()
    {
        if (CurrentMedia is { } button) SetPaused(button, false);
    }

    public void SetVolume(double volume)
    {
        _audio.SetVolume((float)volume);
        _video.SetVolume(volume);
    }

    public void Seek(TimeSpan position)
    {
        if (CurrentMedia is { MediaType: MediaType.Audio } audio) _audio.SetPositionByFilePath(audio.FilePath, position.TotalSeconds);
        else if (CurrentMedia is { MediaType: MediaType.Video } video) _video.SetPositionByFilePath(video.FilePath, position.TotalSeconds);
    }

    public TimeSpan GetPosition() => TimeSpan.FromSeconds(CurrentMedia?.MediaType switch
    {
        MediaType.Audio => _audio.GetPosition(),
        MediaType.Video => _video.GetPosition(),
        _ => 0
    });

    public TimeSpan GetDuration() => TimeSpan.FromSeconds(CurrentMedia?.MediaType switch
    {
        MediaType.Audio => _audio.GetDuration(),
        MediaType.Video => _video.GetDuration(),
        _ => 0
    });

    public IReadOnlyList<ActiveAudioTrackInfo> GetVideoActiveAudioTracks() => _video.GetActiveAudioTracks();
    public void StopVideoByFilePath(string filePath) => _video.StopByFilePath(filePath);
    public void SetVideoPositionByFilePath(string filePath, double positionSeconds) => _video.SetPositionByFilePath(filePath, positionSeconds);

    /// <summary>The playlist whose mix settings fade one media into the next.</summary>
    public void SetCurrentPlaylist(Playlist playlist) => _playlist = playlist;

    public void EnableSecondaryVideoOutput() => _video.EnableSecondaryScreenDuringPlayback();
    public void DisableSecondaryVideoOutput() => _video.CloseSecondaryScreenOnly();

    /// <summary>Takes an image button's picture off the output; a current image stops being the current media.</summary>
    public void StopImage(MediaButton button)
    {
        if (!ReferenceEquals(CurrentMedia, button)) return;
        _video.ShowIdleVisual();
        UpdateCurrentMedia(null);
    }

    public void UpdateCurrentMedia(MediaButton? button)
    {
        CurrentMedia = button;
        MediaChanged?.Invoke();
    }

    /// <summary>Fades the button's media out and stops it; false when none of it plays.</summary>
    public bool FadeOutButton(MediaButton button, double seconds) => Fade(button, seconds, () => StopButtonMedia(button));

    /// <summary>As <see cref="FadeOutButton"/>, then <paramref name="onFadeFinished"/> runs (on the UI thread).</summary>
    public bool FadeForApiStop(MediaButton button, double seconds, Action onFadeFinished) => Fade(button, seconds, () =>
    {
        StopButtonMedia(button);
        onFadeFinished();
    });

    /// <summary>Whether the button's media still plays for that run, not faded out, ended or stopped.</summary>
    public bool IsMediaButtonRunning(MediaButton button, MediaExecution execution)
        => ReferenceEquals(button.Execution, execution) && button.MediaType switch
        {
            MediaType.Audio => (_audio as AudioService)?.IsRunning(button.FilePath, execution) == true,
            MediaType.Video => (_video as VideoService)?.IsRunning(button.FilePath) == true,
            _ => false
        };

    /// <summary>
    /// Fades the button's media out and pauses it, unless a stop (a new pause generation) came in
    /// meanwhile; false when none of it plays.
    /// </summary>
    public bool PauseForReplacement(MediaButton button, double fadeSeconds)
    {
        var generation = button.PauseGeneration;
        button.IsFadingToPause = Fade(button, fadeSeconds, () =>
        {
            button.IsFadingToPause = false;
            if (button.PauseGeneration == generation) SetPaused(button, true);
        });
        return button.IsFadingToPause;
    }

    private bool Fade(MediaButton button, double seconds, Action done) => button.MediaType switch
    {
        MediaType.Audio => (_audio as AudioService)?.FadeByFilePath(button.FilePath, seconds, done) == true,
        MediaType.Video => (_video as VideoService)?.FadeByFilePath(button.FilePath, seconds, done) == true,
        _ => false
    };

    private void SetPaused(MediaButton button, bool paused)
    {
        if (button.MediaType == MediaType.Audio) (_audio as AudioService)?.SetPaused(button.FilePath, paused);
        else if (button.MediaType == MediaType.Video) (_video as VideoService)?.SetPaused(button.FilePath, paused);
        button.IsPaused = paused;
    }

    private void StopButtonMedia(MediaButton button)
    {
        if (button.MediaType == MediaType.Audio) _audio.StopByFilePath(button.FilePath);
        else _video.StopByFilePath(button.FilePath);
    }

    /// <summary>A natural end of the current media ends its run as completed.</summary>
    private void OnEnded(MediaType mediaType)
    {
        if (CurrentMedia?.MediaType != mediaType || _ended) return;
        _ended = true;
        CurrentMedia.Execution?.Finish(null);
        MediaEnded?.Invoke();
    }

    /// <summary>Reports the position and keeps the timed image and text on the output, also after the end.</summary>
    private void OnTick()
    {
        double? position = _ended || CurrentMedia is null ? null : GetPosition().TotalSeconds;
        var clock = _clock.Elapsed.TotalSeconds;
        _actionImage?.Update(position, clock);
        _overlayText?.Update(position, clock);
        var image = _actionImage?.VisiblePath;
        if (image != _shownImage)
        {
            if (image is null) _video.ShowIdleVisual();
            else _video.ShowImageVisual(image);
            _shownImage = image;
        }
        var text = _overlayText?.VisiblePath;
        if (text != _shownText)
        {
            _video.ShowTextOverlay(text ?? string.Empty);
            _shownText = text;
        }
        if (position is { } seconds) PositionChanged?.Invoke(seconds);
        else if (image is null && text is null) _timer.Stop();
    }
}
