/*
 * Manages a single borderless, topmost output window that fills a secondary screen for images and
 * video. The window is created and closed on the application dispatcher. While it is null, every
 * media call is a no-op, and position and duration read as zero. Its MediaEnded event is re-raised
 * to subscribers.
 */
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using SoundBoard.App.Views;
using Application = System.Windows.Application;

namespace SoundBoard.App.Services
{
    public class DisplayService : IDisplayService
    {
        /// <summary>
        /// Null whenever no output window is open; every call below checks this first.
        /// </summary>
        private OutputWindow? _outputWindow;

        public event Action? MediaEnded;

        public bool IsSecondScreenAvailable { get; private set; }

        public void Initialize(bool enableSecondScreen)
        {
            // Computed only here, so screens connected later are not reflected.
            IsSecondScreenAvailable = Screen.AllScreens.Length > 1;

            if (enableSecondScreen)
            {
                ShowOutput();
            }
        }

        private void ShowOutput()
        {
            // Prevents a second window from being created while one exists.
            if (_outputWindow != null) return;

            // Invoke runs synchronously on the UI thread, so _outputWindow is set before
            // ShowOutput returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _outputWindow = new OutputWindow();
                _outputWindow.MediaEnded += () => MediaEnded?.Invoke();

                // Covers the first non-primary screen fully, or the primary screen when it is the
                // only one.
                var targetScreen = Array.Find(Screen.AllScreens, s => !s.Primary) ?? Screen.AllScreens[0];
                var bounds = targetScreen.Bounds;
                // Screen.Bounds is in device pixels and WPF uses device-independent units. At
                // DpiScaleX 1.5, a 1920-pixel-wide screen becomes a width of 1280.
                var dpi = VisualTreeHelper.GetDpi(_outputWindow);

                _outputWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                _outputWindow.Left = bounds.Left / dpi.DpiScaleX;
                _outputWindow.Top = bounds.Top / dpi.DpiScaleY;
                _outputWindow.Width = bounds.Width / dpi.DpiScaleX;
                _outputWindow.Height = bounds.Height / dpi.DpiScaleY;
                _outputWindow.WindowStyle = WindowStyle.None;
                _outputWindow.WindowState = WindowState.Normal; // Ensure we can see it first

                _outputWindow.Topmost = true;
                _outputWindow.Show();

                // Force maximize on next frame to ensure correct screen assignment without DPI jitter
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
                // Clearing the field lets a later ShowOutput create a fresh window.
                _outputWindow = null;
            });
        }

        public void ToggleSecondScreen(bool enable)
        {
            if (enable) ShowOutput();
            else CloseOutput();
        }

        public void ShowImage(string path)
        {
            if (_outputWindow == null) return;
            // The null check runs on the calling thread, before the dispatched call.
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

        public void SetVolume(double volume)
        {
            // Unlike ShowImage, ShowVideo and Stop, this and the following calls reach the window
            // directly on the caller's thread.
            _outputWindow?.SetVolume(volume);
        }

        public void Pause()
        {
            _outputWindow?.Pause();
        }

        public void Resume()
        {
            _outputWindow?.Resume();
        }

        public void Seek(TimeSpan position)
        {
            _outputWindow?.Seek(position);
        }

        public TimeSpan GetPosition()
        {
            // Returns zero when no output window is open.
            return _outputWindow?.GetPosition() ?? TimeSpan.Zero;
        }

        public TimeSpan GetDuration()
        {
            return _outputWindow?.GetDuration() ?? TimeSpan.Zero;
        }
    }
}
