/*
 * Contract for video and image output. It plays a whole file or a trimmed range with fade-in and
 * fade-out, optionally overlapping other playback. It can also show an image, a persistent image,
 * a text overlay, or an idle visual. Positions are set in seconds as doubles, either for the
 * current media or by file path. It exposes its LibVLCSharp MediaPlayer, the active audio tracks,
 * crossfade controls, and second-screen switching.
 */
using System.Collections.Generic;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services.Interfaces;

public interface IVideoService
{
    void PlayVideo(string filePath);
    void PlayVideo(string filePath, double startTime, double endTime, double fadeInDuration, double fadeOutDuration);
    void PlayVideo(string filePath, double startTime, double endTime, double fadeInDuration, double fadeOutDuration, bool allowOverlap);
    void PlayImage(string filePath);
    void ShowImageVisual(string filePath);
    void SetPersistentImage(string filePath);
    void ShowTextOverlay(string text);
    void Pause();
    void Resume();
    void Stop();
    void StopByFilePath(string filePath);
    void ShowIdleVisual();
    void SetPosition(double positionSeconds);
    void SetPositionByFilePath(string filePath, double positionSeconds);
    double GetDuration();
    double GetPosition();
    IReadOnlyList<ActiveAudioTrackInfo> GetActiveAudioTracks();
    void SetVolume(double volume);
    void CrossfadeOut(double duration);
    void SetVideoToVideoCrossfade(bool isActive);
    bool IsVideoToVideoCrossfade();
    void CloseSecondaryScreenOnly();
    
    // Per decide output video secondario
    void EnableSecondaryScreenDuringPlayback();
    
    void OnAudioPlaybackStopped();
    
    event Action? MediaEnded;
    
    LibVLCSharp.Shared.MediaPlayer GetMediaPlayer();
}
