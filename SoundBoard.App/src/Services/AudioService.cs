using System.Windows;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;

namespace SoundBoard.App.Services;

/// <summary>
/// Plays audio files with NAudio, each track on its own WASAPI output: the current track, plus
/// tracks that overlap it or fade out under the next one. A track belongs to the run in
/// <see cref="MediaExecution.Starting"/> when it starts, which can loop it in the decoder.
/// </summary>
public class AudioService : IAudioService
{
    private sealed class Track
    {
        public required string FilePath { get; init; }
        public required WaveStream Reader { get; init; }
        public required FadeInOutSampleProvider Fader { get; init; }
        public required VolumeSampleProvider Volume { get; init; }
        public required WasapiOut Output { get; init; }
        public MediaExecution? Execution { get; init; }
        public double End { get; init; }
        public double FadeOut { get; init; }
        public bool FadingOut { get; set; }
        public bool Silenced { get; set; }
        public bool Closed { get; set; }
        public (DateTime Due, Action Done)? AfterFade { get; set; }
    }

    private readonly DispatcherTimer _timer;
    private readonly List<Track> _others = [];
    private Track? _current;
    private MMDevice? _device;
    private float _volume = 1;
    private bool _globalCrossMediaCrossfade;

    public AudioService()
    {
        _timer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => OnTick();
    }

    public event Action<double>? PositionChanged;
    public event Action? PlaybackStopped;

    public bool IsPlaying => _current?.Output.PlaybackState == PlaybackState.Playing;
    public string? CurrentDevice => _device?.FriendlyName;

    public void Play(string filePath) => Play(filePath, 0, 0, 0, 0, false);

    public void Play(string filePath, double startTime, double endTime, double fadeInDuration, double fadeOutDuration, bool allowOverlap)
    {
        // A track fading out, to a stop or a pause, finishes its fade beside the new one.
        if (_current is not null && (allowOverlap || _current.AfterFade is not null)) _others.Add(_current);
        else if (_current is not null) Close(_current);
        _current = null;
        var execution = MediaExecution.Starting.Value;
        var reader = new MediaFoundationReader(filePath);
        execution?.AttachDecoder(reader);
        if (startTime > 0) reader.CurrentTime = TimeSpan.FromSeconds(startTime);
        var fader = new FadeInOutSampleProvider(PlaybackSpeed.Apply(
            new ExecutionLoopSampleProvider(reader, reader.ToSampleProvider(), execution), execution?.PlaybackRate ?? 1));
        if (fadeInDuration > 0) fader.BeginFadeIn(fadeInDuration * 1000);
        var volume = new VolumeSampleProvider(fader) { Volume = _volume };
        var output = _device is null ? new WasapiOut() : new WasapiOut(_device, AudioClientShareMode.Shared, true, 200);
        var track = new Track
        {
            FilePath = filePath, Reader = reader, Fader = fader, Volume = volume, Output = output, Execution = execution,
            End = endTime > 0 ? Math.Min(endTime, reader.TotalTime.TotalSeconds) : reader.TotalTime.TotalSeconds,
            FadeOut = fadeOutDuration
        };
        // Raised on the UI thread when the decoder runs dry or fails; a track closed here is done already.
        output.PlaybackStopped += (_, e) =>
        {
            if (e.Exception is not null) PlaybackDiagnostics.Report(e.Exception.Message, e.Exception);
            if (!track.Closed) Finish(track);
        };
        output.Init(volume);
        _current = track;
        output.Play();
        _timer.Start();
    }

    public void Stop()
    {
        if (_current is not null) Close(_current);
    }

    public void Pause() => _current?.Output.Pause();

    public void Resume()
    {
        if (_current is not null) SetPaused(_current.FilePath, false);
    }

    public void SetVolume(float volume)
    {
        _volume = volume;
        foreach (var track in Tracks()) track.Volume.Volume = volume;
    }

    public void SetPosition(double positionSeconds)
    {
        if (_current is not null) _current.Reader.CurrentTime = TimeSpan.FromSeconds(positionSeconds);
    }

    public void SetPositionByFilePath(string filePath, double positionSeconds)
    {
        foreach (var track in Tracks().Where(t => t.FilePath == filePath))
            track.Reader.CurrentTime = TimeSpan.FromSeconds(positionSeconds);
    }

    public double GetDuration() => _current?.Reader.TotalTime.TotalSeconds ?? 0;
    public double GetPosition() => _current?.Reader.CurrentTime.TotalSeconds ?? 0;

    /// <summary>The current track fades out and stops, leaving room for the next one.</summary>
    public void CrossfadeOut(double duration)
    {
        if (_current is not { } track) return;
        _current = null;
        _others.Add(track);
        FadeOut(track, duration, () => Close(track));
    }

    public void StopAllOverlapTracks()
    {
        foreach (var track in _others.ToList()) Close(track);
    }

    public void StopByFilePath(string filePath)
    {
        foreach (var track in Tracks().Where(t => t.FilePath == filePath).ToList()) Close(track);
    }

    public IReadOnlyList<ActiveAudioTrackInfo> GetActiveTracks()
        => Tracks().Select(t => new ActiveAudioTrackInfo(t.FilePath, t.Reader.CurrentTime.TotalSeconds, t.Reader.TotalTime.TotalSeconds)).ToList();

    public IEnumerable<string> GetAudioDevices()
        => new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Select(d => d.FriendlyName).ToList();

    /// <summary>Tracks started from now on play on the device of that name.</summary>
    public void SetAudioDevice(string deviceName)
        => _device = new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).FirstOrDefault(d => d.FriendlyName == deviceName) ?? _device;

    public string? GetCurrentDeviceId() => _device?.ID;

    public void SetGlobalCrossMediaCrossfade(bool isActive) => _globalCrossMediaCrossfade = isActive;
    public bool IsGlobalCrossMediaCrossfade() => _globalCrossMediaCrossfade;

    /// <summary>Fades the tracks of a file to silence, then runs <paramref name="done"/> on the UI thread.</summary>
    public bool FadeByFilePath(string filePath, double seconds, Action done)
    {
        var tracks = Tracks().Where(t => t.FilePath == filePath).ToList();
        foreach (var track in tracks) FadeOut(track, seconds, ReferenceEquals(track, tracks[0]) ? done : () => { });
        return tracks.Count > 0;
    }

    /// <summary>A track silenced by a fade comes back at full volume when resumed.</summary>
    public void SetPaused(string filePath, bool paused)
    {
        foreach (var track in Tracks().Where(t => t.FilePath == filePath))
        {
            if (paused)
            {
                track.Output.Pause();
                continue;
            }
            if (track.Silenced) track.Fader.BeginFadeIn(1);
            track.Silenced = false;
            track.Output.Play();
        }
    }

    /// <summary>Whether a track of the file plays for the run, as opposed to having ended or been stopped.</summary>
    public bool IsRunning(string filePath, MediaExecution execution)
        => Tracks().Any(t => t.FilePath == filePath && ReferenceEquals(t.Execution, execution) && !t.Silenced);

    private IEnumerable<Track> Tracks() => _current is null ? _others : _others.Append(_current);

    private void FadeOut(Track track, double seconds, Action done)
    {
        // A zero-length fade would divide by zero in the fader.
        track.Fader.BeginFadeOut(Math.Max(1, seconds * 1000));
        track.FadingOut = track.Silenced = true;
        track.AfterFade = (DateTime.UtcNow.AddSeconds(seconds), done);
        _timer.Start();
    }

    /// <summary>Ends fades that are due, fades a segment out before its end and stops it there.</summary>
    private void OnTick()
    {
        foreach (var track in Tracks().ToList())
        {
            if (track.AfterFade is { } after && DateTime.UtcNow >= after.Due)
            {
                track.AfterFade = null;
                after.Done();
                continue;
            }
            if (track.Closed || track.Execution?.DecoderLoopActive == true || track.AfterFade is not null) continue;
            var position = track.Reader.CurrentTime.TotalSeconds;
            if (position >= track.End) Finish(track);
            else if (!track.FadingOut && track.FadeOut > 0 && position >= track.End - track.FadeOut)
            {
                track.FadingOut = true;
                track.Fader.BeginFadeOut((track.End - position) * 1000);
            }
        }
        if (_current is not null) PositionChanged?.Invoke(_current.Reader.CurrentTime.TotalSeconds);
        else if (_others.Count == 0) _timer.Stop();
    }

    /// <summary>A track that reached its end; the current one tells <see cref="PlaybackStopped"/>.</summary>
    private void Finish(Track track)
    {
        bool wasCurrent = ReferenceEquals(track, _current);
        Close(track);
        if (wasCurrent) PlaybackStopped?.Invoke();
    }

    private void Close(Track track)
    {
        track.Closed = true;
        _others.Remove(track);
        if (ReferenceEquals(_current, track)) _current = null;
        track.Output.Stop();
        track.Output.Dispose();
        track.Reader.Dispose();
    }
}
