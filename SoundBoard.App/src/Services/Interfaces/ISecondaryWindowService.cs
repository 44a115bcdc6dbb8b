/*
 * Contract for a second-screen window that opens on a chosen screen index. It renders video
 * through an attached LibVLCSharp MediaPlayer, or shows images, a persistent image, a text
 * overlay, or a black screen. Crossfades are split into two steps. PrepareVideoForCrossfade loads
 * a file at an initial opacity, optionally from a start time. StartPreparedVideoCrossfade then
 * runs the fade over a duration, optionally from a playback position. CrossfadeToVideo takes the
 * file, player and duration together.
 */
using System.Collections.Generic;
using LibVLCSharp.Shared;
using SoundBoard.App.Models;
using SoundBoard.App.Services;

namespace SoundBoard.App.Services.Interfaces;

public interface ISecondaryWindowService
{
    void Initialize();
    void Open(int screenIndex);
    void Close();
    
    // Metodi per MediaPlayer del secondary window
    void AttachMediaPlayer(MediaPlayer mediaPlayer);
    void PrepareVideoForCrossfade(string libraryFilePath, MediaPlayer mediaPlayer, double initialOpacity);
    void PrepareVideoForCrossfade(string libraryFilePath, MediaPlayer mediaPlayer, double initialOpacity, double startTimeSeconds);
    void StartPreparedVideoCrossfade(double duration);
    void StartPreparedVideoCrossfade(double duration, double playbackPositionSeconds);
    void CrossfadeToVideo(string libraryFilePath, MediaPlayer mediaPlayer, double duration);
    void DetachMediaPlayer();
    
    void ShowVideo(string libraryFilePath);
    void ShowImage(string libraryFilePath);
    void SetPersistentImage(string filePath);
    void SetTextOverlay(string text);
    void ShowBlackScreen();
    
    void Pause();
    void Resume();
    /// <summary>
    /// Seek takes milliseconds as a long, whereas GetPosition and GetDuration return TimeSpan
    /// values.
    /// </summary>
    void Seek(long milliseconds);
    void ToggleFullscreen();
    void SetVolume(double volume);
    void SetContentOpacity(double opacity);
    
    TimeSpan GetPosition();
    TimeSpan GetDuration();
    void Stop();
    
    bool IsVisible { get; }
    int CurrentScreenIndex { get; }
    List<ScreenInfo> GetAvailableScreens();
}
