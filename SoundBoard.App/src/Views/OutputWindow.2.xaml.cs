/*
 * Plays videos through a LibVLC media player bound to VideoView, or shows a still image in
 * ImageView. Each public command runs on the window's UI thread through Dispatcher.Invoke, so
 * callers on any thread wait until it finishes. The shared StopInternal cleanup frees the current
 * media and hides both views before anything new is shown. End of playback is reported through
 * MediaEnded on the UI thread, and closing the window stops playback and disposes the player and
 * the LibVLC instance.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Interfaces;

namespace SoundBoard.App.Views;

public partial class OutputWindow : Window
{
    /// <summary>
    /// Created once in the constructor; if VLC initialization throws, the error only goes to debug
    /// output and these fields stay null.
    /// </summary>
    readonly LibVLCSharp.Shared.LibVLC _libVLC;
    readonly LibVLCSharp.Shared.MediaPlayer _mediaPlayer;
    
    public event Action? MediaEnded;
    
    /// <summary>
    /// Created for each PlayVideo call and disposed in StopInternal.
    /// </summary>
    LibVLCSharp.Shared.Media? _currentMedia;
    bool _isClosingIntentionally = false;

    public OutputWindow()
    {
        InitializeComponent();
        try
        {
            LibVLCSharp.Shared.Core.Initialize();
            _libVLC = new LibVLCSharp.Shared.LibVLC();
            _mediaPlayer = new LibVLCSharp.Shared.MediaPlayer(_libVLC);
            
            _mediaPlayer.EndReached += OnMediaEnded;
            VideoView.MediaPlayer = _mediaPlayer;
            
            // Set volume to 100% initially
            _mediaPlayer.Volume = 100;
        }
        catch (Exception ex)
        {
             System.Diagnostics.Debug.WriteLine($"Failed to initialize VLC: {ex.Message}");
        }
    }



    public void PlayVideo(string path)
    {
        Dispatcher.Invoke(() =>
        {
            try
            {
                // Full cleanup before starting new video
                StopInternal();
                
                // Hide image overlay when playing video
                ImageView.Visibility = Visibility.Collapsed;
                VideoView.Visibility = Visibility.Visible;

                // The path is turned into a Uri, so it must be absolute. A bad path or a VLC error
                // is logged and rethrown, and Dispatcher.Invoke passes it back to the caller.
                _currentMedia = new LibVLCSharp.Shared.Media(_libVLC, new Uri(path));
                _mediaPlayer.Media = _currentMedia;
                
                // Force volume to 100% after setting media
                _mediaPlayer.Volume = 100;
                
                _mediaPlayer.Play();
            }
            catch (Exception ex)
            {
                 System.Diagnostics.Debug.WriteLine($"Error playing video: {ex.Message}");
                 throw;
            }
        });
    }

    public void Stop()
    {
        Dispatcher.Invoke(() =>
        {
            StopInternal();
        });
    }

    /// <summary>
    /// Touches view visibility, so it must run on the UI thread; callers reach it through
    /// Dispatcher.Invoke or from Window_Closed.
    /// </summary>
    private void StopInternal()
    {
        // Full cleanup: stop playback, release media, hide the video and image views
        _mediaPlayer.Stop();
        _currentMedia?.Dispose();
        _currentMedia = null;
        VideoView.Visibility = Visibility.Collapsed;
        ImageView.Visibility = Visibility.Collapsed;
    }

    public void ShowImage(string path)
    {
        Dispatcher.Invoke(() =>
        {
            // StopInternal ends any video and frees its media first, so the image never shows over
            // a running video.
            StopInternal();
            VideoView.Visibility = Visibility.Collapsed;
            ImageView.Visibility = Visibility.Visible;
            ImageView.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(path));
        });
    }

    public void Pause()
    {
        Dispatcher.Invoke(() => _mediaPlayer.Pause());
    }

    public void Resume()
    {
        Dispatcher.Invoke(() => _mediaPlayer.Play());
    }

    public void Seek(TimeSpan position)
    {
        // Converts to whole milliseconds for VLC's Time property, so 1.5 seconds becomes 1500.
        Dispatcher.Invoke(() => _mediaPlayer.Time = (long)position.TotalMilliseconds);
    }

    public TimeSpan GetPosition()
    {
        return TimeSpan.FromMilliseconds(_mediaPlayer.Time);
    }
    
    public TimeSpan GetDuration()
    {
        return TimeSpan.FromMilliseconds(_mediaPlayer.Length);
    }
    
    /// <summary>
    /// Takes a fraction and scales it to VLC's percent with truncation, so 0.75 gives 75 and 0.999
    /// gives 99. PlayVideo resets the volume to 100 for each new video.
    /// </summary>
    public void SetVolume(double volume)
    {
        Dispatcher.Invoke(() =>
        {
            try
            {
                int vlcVolume = (int)(volume * 100);
                System.Diagnostics.Debug.WriteLine($"[VLC] Setting volume to {vlcVolume}%");
                
                _mediaPlayer.Volume = vlcVolume;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in SetVolume: {ex.Message}");
            }
        });
    }
    
    /// <summary>
    /// EndReached is raised on a LibVLC thread rather than the UI thread. BeginInvoke queues the
    /// check and the event on the UI thread without waiting, so listeners can touch the window.
    /// </summary>
    private void OnMediaEnded(object? sender, EventArgs e)
    {
        // Queue on the UI thread before checking state
        Application.Current.Dispatcher.BeginInvoke(new Action(() => 
        {
             if (!_isClosingIntentionally)
            {
                // Raise the event; the listener decides whether to call Stop()
                MediaEnded?.Invoke();
            }
        }));
    }

    /// <summary>
    /// Sets the flag first so queued end notifications are dropped. It then stops and frees the
    /// media, unhooks EndReached and detaches the view, and only then disposes the player and,
    /// last, the LibVLC instance the player was created from.
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
        _isClosingIntentionally = true;
        StopInternal();
        _mediaPlayer.EndReached -= OnMediaEnded;
        VideoView.MediaPlayer = null;
        _mediaPlayer.Dispose();
        _libVLC.Dispose();
    }
}
