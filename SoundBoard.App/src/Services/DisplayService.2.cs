/*
 * Manages a borderless, topmost output window for showing images and video on a second display,
 * and forwards playback controls to it. Initialize records whether more than one screen exists and
 * can open the window right away. ToggleSecondScreen and CloseSecondaryScreen open and close it
 * later. Creating and closing the window, as well as image, video and stop calls, are marshalled
 * to the application dispatcher. Volume, pause, resume, seek and position calls reach the window
 * directly on the caller's thread. The window's MediaEnded event is re-raised as this service's
 * own event.
 */
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.Views;
using System.Windows;
using System.Windows.Media;
using Screen = System.Windows.Forms.Screen;

namespace SoundBoard.App.Services;

public class DisplayService : IDisplayService
{
    /// <summary>
    /// Null whenever no output window is open. Every forwarding call is a no-op in that state.
    /// </summary>
    private OutputWindow? _outputWindow;
    public bool IsSecondScreenAvailable { get; private set; }

    public void Initialize(bool enableSecondScreen)
    {
        var screens = Screen.AllScreens;
        // Only set here, so it does not follow screens added or removed later.
        IsSecondScreenAvailable = screens.Length > 1;

        // The window opens even with a single screen, and it then covers the primary screen.
        if (enableSecondScreen)
        {
            ShowOutput();
        }
    }

    private void ShowOutput()
    {
        // Guards against opening a second window while one already exists.
        if (_outputWindow != null) return;

        Application.Current.Dispatcher.Invoke(() =>
        {
            _outputWindow = new OutputWindow();
            _outputWindow.MediaEnded += () => MediaEnded?.Invoke();
            // Uses the first non-primary screen when one exists, otherwise the primary screen.
            // Further non-primary screens are never used.
            var allScreens = System.Windows.Forms.Screen.AllScreens;
            // Screen bounds are in device pixels, while WPF sizes use device-independent units.
            // Example: a left edge of 1920 at a DpiScaleX of 1.5 gives Left = 1280.
            var rect = (Array.Find(allScreens, s => !s.Primary) ?? allScreens[0]).Bounds;
            var dpi = VisualTreeHelper.GetDpi(_outputWindow);
            _outputWindow.WindowStartupLocation = WindowStartupLocation.Manual;
            _outputWindow.Left = rect.Left / dpi.DpiScaleX;
            _outputWindow.Top = rect.Top / dpi.DpiScaleY;
            _outputWindow.Width = rect.Width / dpi.DpiScaleX;
            _outputWindow.Height = rect.Height / dpi.DpiScaleY;
            _outputWindow.WindowStyle = WindowStyle.None;
            // Starting in the Normal state lets the manual Left and Top place the window on the
            // chosen screen before it is maximised there.
            _outputWindow.WindowState = WindowState.Normal;
            _outputWindow.Topmost = true;
            _outputWindow.Show();

            // Force maximized state after all handles are ready
            _outputWindow.Dispatcher.BeginInvoke(() =>
            {
                _outputWindow.WindowState = WindowState.Maximized;
            });
        });
    }

    private void CloseOutput()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            _outputWindow?.Close();
            // Cleared so that the next ShowOutput creates a fresh window.
            _outputWindow = null;
        });
    }

    public void ToggleSecondScreen(bool enable)
    {
        if (enable)
        {
            ShowOutput();
        }
        else
        {
            CloseOutput();
        }
    }

    public void ShowImage(string path)
    {
        if (_outputWindow == null) return;
        Application.Current.Dispatcher.Invoke(() => _outputWindow.ShowImage(path));
    }

    public void ShowVideo(string path)
    {
        if (_outputWindow == null) return;
        Application.Current.Dispatcher.Invoke(() => _outputWindow.PlayVideo(path));
    }

    public void Stop()
    {
        if (_outputWindow == null) return;
        Application.Current.Dispatcher.Invoke(() => _outputWindow.Stop());
    }

    public void CloseSecondaryScreen()
    {
        CloseOutput();
    }

    public event Action? MediaEnded;

    public void SetVolume(double volume) => _outputWindow?.SetVolume(volume);
    public void Pause() => _outputWindow?.Pause();
    public void Resume() => _outputWindow?.Resume();
    public void Seek(TimeSpan position) => _outputWindow?.Seek(position);
    /// <summary>
    /// Position and duration read as zero when no window is open.
    /// </summary>
    public TimeSpan GetPosition() => _outputWindow?.GetPosition() ?? TimeSpan.Zero;
    public TimeSpan GetDuration() => _outputWindow?.GetDuration() ?? TimeSpan.Zero;
}
