/*
 * Drives the output window on a chosen screen. Opening, closing, pause, seek, volume and still
 * images go through a DisplayService, while video is drawn by binding a LibVLC player to the
 * window's VideoView. The window is looked up again on every call from the application's open
 * windows, so each member that needs it does nothing when no OutputWindow exists. A crossfade
 * takes two calls in order: PrepareVideoForCrossfade loads the file into a player and parks it in
 * _prepared, then StartPreparedVideoCrossfade attaches, plays, seeks and animates the view's
 * opacity up to 1.
 */
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using LibVLCSharp.Shared;
using SoundBoard.App.Models;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.Views;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;

namespace SoundBoard.App.Services;

/// <summary>
/// The output window on a chosen screen, opened and fed through <see cref="DisplayService"/>. A
/// player attached from outside draws into the window's video view.
/// </summary>
public class SecondaryWindowService : ISecondaryWindowService
{
    private readonly DisplayService _display = new();
    /// <summary>
    /// Created on the first prepare, after Core.Initialize, and reused by every later one.
    /// </summary>
    private LibVLC? _libVLC;
    /// <summary>
    /// Holds the player and its start second between the prepare and start steps. The start step
    /// clears it, so a second start without a new prepare does nothing.
    /// </summary>
    private (MediaPlayer Player, double Start)? _prepared;
    private string? _persistentImage;

    private static OutputWindow? Window => Application.Current?.Windows.OfType<OutputWindow>().FirstOrDefault();

    public bool IsVisible => Window?.IsVisible == true;
    /// <summary>
    /// -1 means closed. Open stores the requested index even when the window is missing or the
    /// index lies outside Screen.AllScreens.
    /// </summary>
    public int CurrentScreenIndex { get; private set; } = -1;

    public void Initialize() => _display.Initialize(false);

    public void Open(int screenIndex)
    {
        _display.ToggleSecondScreen(true);
        CurrentScreenIndex = screenIndex;
        // An index outside Screen.AllScreens still switches the screen on, but the window keeps
        // its current place and size.
        if (Window is not { } window || screenIndex < 0 || screenIndex >= Screen.AllScreens.Length) return;
        window.Background = Brushes.Black;
        // The window is moved while not maximised, so maximising fills the chosen screen.
        var bounds = Screen.AllScreens[screenIndex].Bounds;
        // Screen bounds are in device pixels and WPF positions are in device-independent units, so
        // each value is divided by the window's DPI scale. For example, at a scale of 1.5 a
        // 1920-pixel-wide screen gives a Width of 1280.
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);
        var maximized = window.WindowState == WindowState.Maximized;
        window.WindowState = WindowState.Normal;
        (window.Left, window.Top, window.Width, window.Height) = (bounds.Left / dpi.DpiScaleX, bounds.Top / dpi.DpiScaleY, bounds.Width / dpi.DpiScaleX, bounds.Height / dpi.DpiScaleY);
        // The maximised state is restored only if the window had it before the move.
        if (maximized) window.WindowState = WindowState.Maximized;
    }

    public void Close()
    {
        _display.CloseSecondaryScreen();
        CurrentScreenIndex = -1;
    }

    public void AttachMediaPlayer(MediaPlayer mediaPlayer)
    {
        if (Window is not { } window) return;
        window.VideoView.MediaPlayer = mediaPlayer;
        window.ImageView.Visibility = Visibility.Collapsed;
        window.VideoView.Visibility = Visibility.Visible;
    }

    public void PrepareVideoForCrossfade(string libraryFilePath, MediaPlayer mediaPlayer, double initialOpacity)
        => PrepareVideoForCrossfade(libraryFilePath, mediaPlayer, initialOpacity, 0);

    public void PrepareVideoForCrossfade(string libraryFilePath, MediaPlayer mediaPlayer, double initialOpacity, double startTimeSeconds)
    {
        if (_libVLC is null)
        {
            Core.Initialize();
            _libVLC = new LibVLC();
        }
        // new Uri on a plain string needs an absolute path here; a relative one throws before the
        // player is touched.
        using var media = new Media(_libVLC, new Uri(libraryFilePath));
        mediaPlayer.Media = media;
        _prepared = (mediaPlayer, startTimeSeconds);
        // Sets the start opacity at once and cancels any running animation, so the later fade
        // rises from this value. CrossfadeToVideo passes 0.
        SetContentOpacity(initialOpacity);
    }

    /// <summary>
    /// With no explicit position, playback goes to the start second stored at prepare time. It uses
    /// 0 when nothing was prepared, and in that case the overload returns at once anyway.
    /// </summary>
    public void StartPreparedVideoCrossfade(double duration) => StartPreparedVideoCrossfade(duration, _prepared?.Start ?? 0);

    public void StartPreparedVideoCrossfade(double duration, double playbackPositionSeconds)
    {
        if (_prepared is not { } prepared) return;
        _prepared = null;
        AttachMediaPlayer(prepared.Player);
        prepared.Player.Play();
        // The seek comes after Play, in milliseconds. For example, a position of 12.5 s sets Time
        // to 12500.
        prepared.Player.Time = (long)(playbackPositionSeconds * 1000);
        // Animates from the current opacity to 1 over duration seconds. Without a window the video
        // still plays, but no fade runs.
        Window?.VideoView.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(duration)));
    }

    public void CrossfadeToVideo(string libraryFilePath, MediaPlayer mediaPlayer, double duration)
    {
        PrepareVideoForCrossfade(libraryFilePath, mediaPlayer, 0);
        StartPreparedVideoCrossfade(duration);
    }

    public void DetachMediaPlayer()
    {
        if (Window is not { } window) return;
        window.VideoView.MediaPlayer = null;
        window.VideoView.Visibility = Visibility.Collapsed;
    }

    public void ShowVideo(string libraryFilePath) => _display.ShowVideo(libraryFilePath);
    public void ShowImage(string libraryFilePath) => _display.ShowImage(libraryFilePath);

    /// <summary>The image the black screen shows instead of black.</summary>
    public void SetPersistentImage(string filePath) => _persistentImage = string.IsNullOrEmpty(filePath) ? null : filePath;

    public void SetTextOverlay(string text)
    {
        if (Window is { } window) window.TextOverlay.Text = text;
    }

    public void ShowBlackScreen()
    {
        // Video is detached first so the persistent image, or the stopped display, is what remains
        // visible.
        DetachMediaPlayer();
        if (_persistentImage is not null) ShowImage(_persistentImage);
        else _display.Stop();
    }

    public void Pause() => _display.Pause();
    public void Resume() => _display.Resume();
    public void Seek(long milliseconds) => _display.Seek(TimeSpan.FromMilliseconds(milliseconds));

    public void ToggleFullscreen()
    {
        if (Window is { } window) window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    public void SetVolume(double volume) => _display.SetVolume(volume);

    public void SetContentOpacity(double opacity)
    {
        if (Window is not { } window) return;
        // Passing null removes a running opacity animation. A running animation outranks a local
        // value, so without this the assignment below would not show.
        window.VideoView.BeginAnimation(UIElement.OpacityProperty, null);
        window.VideoView.Opacity = opacity;
    }

    public TimeSpan GetPosition() => _display.GetPosition();
    public TimeSpan GetDuration() => _display.GetDuration();
    public void Stop() => _display.Stop();

    /// <summary>
    /// Each ScreenInfo carries its position in Screen.AllScreens, the same index Open expects.
    /// </summary>
    public List<ScreenInfo> GetAvailableScreens() => Screen.AllScreens.Select((screen, index) => new ScreenInfo(index, screen.DeviceName, screen.Primary)).ToList();
}
