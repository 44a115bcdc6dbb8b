/*
 * Plays a video through LibVLC or shows a still image in a WPF image control, in one window. Calls
 * from any thread go through Dispatcher.Invoke, and each play or show first runs StopInternal, so
 * the previous media is stopped and disposed and both views are hidden. When playback ends,
 * MediaEnded is raised on the application dispatcher unless the window is closing. On close, the
 * player and LibVLC are released.
 */
using LibVLCSharp.Shared;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SoundBoard.App.Views;

public partial class OutputWindow : Window
{
    private readonly LibVLC _libVLC;
    private readonly MediaPlayer _mediaPlayer;
    private Media? _currentMedia;
    private bool _isClosingIntentionally;

    public event Action? MediaEnded;

    public OutputWindow()
    {
        InitializeComponent();

        // Any failure here is swallowed, leaving _libVLC and _mediaPlayer null.
        try
        {
            Core.Initialize();

            _libVLC = new LibVLC();
            _mediaPlayer = new MediaPlayer(_libVLC);

            _mediaPlayer.EndReached += OnMediaEnded;

            VideoView.MediaPlayer = _mediaPlayer;
            _mediaPlayer.Volume = 100;
        }
        catch (Exception)
        {
        }
    }

    public void PlayVideo(string path)
    {
        Dispatcher.Invoke(() =>
        {
            try
            {
                // The previous Media is disposed before a new one is created, so at most one is
                // held at a time.
                StopInternal();

                ImageView.Visibility = Visibility.Collapsed;
                VideoView.Visibility = Visibility.Visible;

                // path must be absolute, because new Uri throws on a relative path; the rethrow
                // below carries that exception back through Dispatcher.Invoke to the caller.
                _currentMedia = new Media(_libVLC, new Uri(path));
                _mediaPlayer.Media = _currentMedia;
                _mediaPlayer.Volume = 100;
                _mediaPlayer.Play();
            }
            catch (Exception)
            {
                throw;
            }
        });
    }

    public void Stop()
    {
        Dispatcher.Invoke(() => StopInternal());
    }

    private void StopInternal()
    {
        // Null when LibVLC failed to start; the window must still close.
        _mediaPlayer?.Stop();
        _currentMedia?.Dispose();
        _currentMedia = null;

        VideoView.Visibility = Visibility.Collapsed;
        ImageView.Visibility = Visibility.Collapsed;
    }

    public void ShowImage(string path)
    {
        Dispatcher.Invoke(() =>
        {
            StopInternal();

            VideoView.Visibility = Visibility.Collapsed;
            ImageView.Visibility = Visibility.Visible;
            ImageView.Source = new BitmapImage(new Uri(path));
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
        // LibVLC time is in milliseconds, so 1.5 seconds becomes 1500; fractions of a millisecond
        // are truncated.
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

    public void SetVolume(double volume)
    {
        Dispatcher.Invoke(() =>
        {
            try
            {
                // A fraction is scaled to LibVLC's percent volume, so 0.5 gives 50; the cast
                // truncates, so 0.999 gives 99.
                int volumePercent = (int)(volume * 100);
                _mediaPlayer.Volume = volumePercent;
            }
            catch (Exception)
            {
            }
        });
    }

    private void OnMediaEnded(object? sender, EventArgs e)
    {
        // The event is posted to the application dispatcher instead of being raised inline. The
        // closing flag is checked when the posted action runs, so an end that is reported during
        // close raises nothing.
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_isClosingIntentionally)
            {
                MediaEnded?.Invoke();
            }
        }));
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // This is set before StopInternal so that any end event queued by stopping is ignored. The
        // handler is then detached before the player and LibVLC are disposed.
        _isClosingIntentionally = true;
        StopInternal();
        if (_mediaPlayer is not null) _mediaPlayer.EndReached -= OnMediaEnded;
        VideoView.MediaPlayer = null;
        _mediaPlayer?.Dispose();
        _libVLC?.Dispose();
    }

}
