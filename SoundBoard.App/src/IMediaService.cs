/*
 * Contract for asynchronously playing a MediaButton and controlling it afterwards. It raises
 * events when the media changes, when it ends, and when its position moves. It exposes the current
 * media and gives per-file control of the audio tracks of playing videos. It also takes a playlist
 * as context for sequential or shuffled order, and switches secondary video output on and off.
 */
using SoundBoard.App.Models;

public interface IMediaService
{
    event Action? MediaChanged;
    event Action? MediaEnded;
    event Action<double>? PositionChanged;

    Task PlayAsync(MediaButton button);
    void Stop();
    void Pause();
    void Resume();
    void SetVolume(double volume);
    void Seek(TimeSpan position);
    TimeSpan GetPosition();
    TimeSpan GetDuration();
    IReadOnlyList<ActiveAudioTrackInfo> GetVideoActiveAudioTracks();
    void StopVideoByFilePath(string filePath);
    void SetVideoPositionByFilePath(string filePath, double positionSeconds);
    
    MediaButton? CurrentMedia { get; }
    
    // Gestione playlist per sequenziale/random
    void SetCurrentPlaylist(Playlist playlist);
    
    // Gestione video secondario
    void EnableSecondaryVideoOutput();
    void DisableSecondaryVideoOutput();
}
