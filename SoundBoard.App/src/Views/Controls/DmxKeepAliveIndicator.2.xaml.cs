/*
 * Shows a button only while the shared DMX connection reports keep-alive as enabled, polling that
 * state every half second while loaded. Clicking asks for confirmation, then turns keep-alive off
 * on a worker thread. _busy disables the button and ignores repeat clicks until that attempt
 * finishes, and any exception is reported in an error dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views.Controls;
public partial class DmxKeepAliveIndicator : UserControl
{
    private bool _busy;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    public DmxKeepAliveIndicator()
    {
        InitializeComponent(); _timer.Tick += (_, _) => RefreshState();
        // The constructor also calls RefreshState, so visibility matches the connection state
        // before the first Loaded.
        Loaded += (_, _) => { RefreshState(); _timer.Start(); }; Unloaded += (_, _) => _timer.Stop(); RefreshState();
    }
    private void RefreshState()
    {
        Visibility = DmxConnectionManager.Shared.State.Enabled ? Visibility.Visible : Visibility.Collapsed;
        IndicatorButton.IsEnabled = !_busy;
    }
    private async void Disable_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !DmxConnectionManager.Shared.State.Enabled) return;
        _busy = true; RefreshState();
        try
        {
            var confirm = new AppDialog(
                DesktopText.Get("UI_Disable_DMX_keep_alive_Idle_4791c3f7"),
                DesktopText.Get("UI_Keep_DMX_connection_active_c8769132"),
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            { Owner = Window.GetWindow(this) };
            // Any result other than Yes, including closing the dialog, leaves keep-alive on; the
            // finally block still clears _busy.
            if (confirm.ShowDialog() != true) return;
            // A null port turns keep-alive off, matching how the settings view disables it;
            // running it on the thread pool keeps the UI thread free.
            await Task.Run(() => DmxConnectionManager.Shared.SetKeepAlive(null));
        }
        catch (Exception ex)
        {
            _ = new AppDialog(
                DesktopText.Concat(DesktopText.Get("UI_Cannot_disable_DMX_keep_alive_f2f2ec40"),
                                   ex.Message),
                "DMX",
                MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        finally { _busy = false; RefreshState(); }
    }
}
