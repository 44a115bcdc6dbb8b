using System.Collections.Generic;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services.Interfaces;

/// <summary>
/// Audio playback contract; positions, durations, start and end times are in seconds, and volume is
/// a float.
/// </summary>
public interface IAudioService
{
    void Play(string filePath);
    /// <summary>
    /// With allowOverlap set, a new track may play over running ones; those are stopped by
    /// StopAllOverlapTracks or by file path.
    /// </summary>
    void Play(string filePath, double startTime, double endTime, double fadeInDuration, double fadeOutDuration, bool allowOverlap);
    void Stop();
    void Pause();
    void Resume();
    void SetVolume(float volume);
    /// <summary>
    /// SetPosition acts on the current track, while SetPositionByFilePath targets one among several
    /// active tracks.
    /// </summary>
    void SetPosition(double positionSeconds);
    void SetPositionByFilePath(string filePath, double positionSeconds);
    double GetDuration();
    double GetPosition();
    bool IsPlaying { get; }
    /// <summary>
    /// The fade lasts the given duration in seconds.
    /// </summary>
    void CrossfadeOut(double duration);
    void StopAllOverlapTracks();
    void StopByFilePath(string filePath);
    /// <summary>
    /// Snapshot of tracks playing now, including overlapping ones.
    /// </summary>
    IReadOnlyList<ActiveAudioTrackInfo> GetActiveTracks();
    
    /// <summary>
    /// Event triggered when playback position changes
    /// </summary>
    event Action<double> PositionChanged;
    
    /// <summary>
    /// Event triggered when playback stops
    /// </summary>
    event Action PlaybackStopped;

    /// <summary>
    /// Ottiene i nomi dei dispositivi audio disponibili
    /// </summary>
    IEnumerable<string> GetAudioDevices();
    
    /// <summary>
    /// Imposta il dispositivo di output audio
    /// </summary>
    void SetAudioDevice(string deviceName);

    /// <summary>
    /// Ottiene il nome o l'ID del dispositivo attualmente in uso
    /// </summary>
    string? CurrentDevice { get; }
    /// <summary>
    /// Returns the device identifier, which may differ from the display name in CurrentDevice.
    /// </summary>
    string? GetCurrentDeviceId();

    /// <summary>
    /// Imposta la modalità globale Cross Media Crossfade
    /// </summary>
    void SetGlobalCrossMediaCrossfade(bool isActive);

    /// <summary>
    /// Ottiene se la modalità globale corrente è Cross Media Crossfade
    /// </summary>
    bool IsGlobalCrossMediaCrossfade();
}
