/*
 * Shows a button only while the shared DMX connection manager reports keep-alive enabled, polling
 * that state every half second while loaded. Clicking the button asks for confirmation and then
 * turns keep-alive off on a worker thread. While that attempt runs, _busy disables the button and
 * ignores further clicks. Any failure is shown in an error dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views.Controls
{
    public partial class DmxKeepAliveIndicator : UserControl
    {
        readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
        bool _busy;

        public DmxKeepAliveIndicator()
        {
            InitializeComponent();
            _timer.Tick += (_, _) => RefreshState();
            Loaded += (_, _) => { RefreshState(); _timer.Start(); };
            Unloaded += (_, _) => _timer.Stop();
            RefreshState();
        }

        void RefreshState()
        {
            Visibility = DmxConnectionManager.Shared.State.Enabled ? Visibility.Visible : Visibility.Collapsed;
            IndicatorButton.IsEnabled = !_busy;
        }

        async void Disable_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || !DmxConnectionManager.Shared.State.Enabled) return;
            _busy = true;
            RefreshState();
            try
            {
                var owner = Window.GetWindow(this);
                var confirmation = new AppDialog(
                    DesktopText.Get("UI_Disable_DMX_keep_alive_Idle_4791c3f7"),
                    DesktopText.Get("UI_Keep_DMX_connection_active_c8769132"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) { Owner = owner };
                // The default result is No. Declining or closing the dialog returns before any
                // change, and the finally block still clears _busy.
                if (confirmation.ShowDialog() != true) return;
                // Passing null as the port switches keep-alive off, and the call runs off the UI
                // thread.
                await Task.Run(() => DmxConnectionManager.Shared.SetKeepAlive(null));
            }
            catch (Exception ex)
            {
                new AppDialog(DesktopText.Concat(DesktopText.Get("UI_Cannot_disable_DMX_keep_alive_f2f2ec40"), ex.Message),
                    "DMX", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            finally { _busy = false; RefreshState(); }
        }
    }
}
