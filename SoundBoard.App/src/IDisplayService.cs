/*
 * Contract for showing images and videos with optional second-screen output, plus transport
 * controls, position and duration queries, volume, and an end-of-media event.
 */
using System;

public interface IDisplayService
{
    void Initialize(bool enableSecondScreen);
    void ToggleSecondScreen(bool enable);
    void ShowImage(string path);
    void ShowVideo(string path);
    void Stop();
    void CloseSecondaryScreen();
    void Pause();
    void Resume();
    void Seek(TimeSpan position);
    TimeSpan GetPosition();
    TimeSpan GetDuration();
    void SetVolume(double volume);
    event Action MediaEnded;
    bool IsSecondScreenAvailable { get; }
}
