/*
 * Settings panel for the DMX button outputs and the keep-alive connection, driven by a half-second
 * timer that calls RefreshState. RefreshState copies the current USB and Wi-Fi output choice into
 * two checkboxes and a device label, and mirrors the shared connection state into the toggle and
 * status text. Checkbox changes write back into AppSettings. Toggle_Click finds the port for the
 * configured USB device and starts keep-alive, or stops it, on a worker thread. While it runs,
 * _busy freezes refreshes, and _error holds its last failure.
 */
using System.Windows;
using System.Windows.Controls;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;
using System.Windows.Threading;

namespace SoundBoard.App.Views.Controls;
public partial class DmxKeepAliveSettingsView : UserControl
{
    private bool _busy;
    private string? _error;
    private bool _refreshingOutput;
    private void Output_Changed(object sender, RoutedEventArgs e)
    {
        // RefreshState sets the checkboxes itself, which raises this handler; _refreshingOutput
        // stops those programmatic changes from being written back into the settings.
        if (_refreshingOutput || DataContext is not MainWindowViewModel owner) return;
        owner.AppSettings.DmxButtonsUseUsb = ButtonUsbOutput.IsChecked == true;
        owner.AppSettings.DmxButtonsUseWifi = ButtonWifiOutput.IsChecked == true;
        RefreshState();
    }
    private void Devices_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel owner) return;
        new DmxDevicesWindow(new Services.EspDmxDeviceService(), new Services.DmxLibraryService(owner.DmxLibraryRoot)) { Owner = Window.GetWindow(this) }.ShowDialog();
        RefreshState();
    }
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    public DmxKeepAliveSettingsView()
    {
        InitializeComponent(); _timer.Tick += (_, _) => RefreshState();
        Loaded += (_, _) => { RefreshState(); _timer.Start(); }; Unloaded += (_, _) => _timer.Stop(); RefreshState();
    }
    private void RefreshState()
    {
        // While a toggle is in progress, the timer must not overwrite the "connecting" text and
        // the disabled controls that Toggle_Click set.
        if (_busy) return;
        if (DataContext is MainWindowViewModel owner)
        {
            _refreshingOutput = true;
            try
            {
                // The checkboxes show what DmxButtonOutput computes from the settings and library
                // root, rather than reading the two settings flags directly.
                bool wifi = DmxButtonOutput.UsesWifi(owner.AppSettings, owner.DmxLibraryRoot);
                bool usb = DmxButtonOutput.UsesUsb(owner.AppSettings, owner.DmxLibraryRoot);
                ButtonUsbOutput.IsChecked = usb;
                ButtonWifiOutput.IsChecked = wifi;
                var labels = new List<string>();
                // Only USB adds a label. With USB on but no device id the label asks for a device,
                // and with Wi-Fi alone the list is empty, so the text below ends up empty and
                // collapsed.
                if (usb) labels.Add("USB / DMX: " + (string.IsNullOrWhiteSpace(owner.AppSettings.DmxUsbDeviceId) ? DesktopText.Get("UI_Select_a_USB_DMX_device_f08a5a31") : owner.AppSettings.DmxUsbDeviceName));
                ButtonOutputDevice.Text = !usb && !wifi ? DesktopText.Get("DMX_EditorOutputsDisabled") : string.Join(Environment.NewLine, labels);
                ButtonOutputDevice.Visibility = string.IsNullOrEmpty(ButtonOutputDevice.Text) ? Visibility.Collapsed : Visibility.Visible;
            }
            catch { ButtonOutputDevice.Text = DesktopText.Get("DMX_SyncSettingsError"); ButtonOutputDevice.Visibility = Visibility.Visible; }
            finally { _refreshingOutput = false; }
        }
        var (enabled, message) = DmxConnectionManager.Shared.State;
        KeepAliveToggle.IsChecked = enabled;
        KeepAliveToggle.IsEnabled = true;
        // Device settings stay locked while keep-alive is on.
        DeviceSettings.IsEnabled = !enabled;
        // A stored error replaces the connection message until the next toggle clears _error.
        DesktopText.Set(KeepAliveStatus, "Text", _error ?? message);
    }
    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        // The click has already flipped IsChecked, so RefreshState resets the toggle to the real
        // connection state.
        if (_busy || DataContext is not MainWindowViewModel owner) { RefreshState(); return; }
        bool enabled = KeepAliveToggle.IsChecked == true;
        // Only turning keep-alive on asks for confirmation; declining re-syncs the toggle to its
        // unchanged state.
        if (enabled && !DmxKeepAliveConfirmation.Confirm(Window.GetWindow(this)))
        {
            RefreshState();
            return;
        }
        _busy = true; _error = null;
        KeepAliveToggle.IsEnabled = DeviceSettings.IsEnabled = false;
        DesktopText.Set(KeepAliveStatus, "Text", enabled ? DesktopText.Get("UI_Connecting_5f04ae9e") : DesktopText.Get("UI_Disconnecting_idle_output_9ded704f"));
        try
        {
            string? port = null;
            if (enabled)
            {
                string? deviceId = owner.AppSettings.DmxUsbDeviceId;
                var devices = await new DmxUsbDiscovery().ScanAsync(CancellationToken.None);
                // The saved id must match a device that is present, compared case-insensitively;
                // otherwise the thrown message becomes _error through the catch below.
                port = devices.FirstOrDefault(d => d.IsPresent && string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase))?.Port
                       ?? throw new InvalidOperationException(Services.DesktopText.Get("UI_Select_an_available_USB_DMX_5c1b90fc"));
            }
            // The port stays null when turning off, so the same call either starts keep-alive on
            // the found port or stops it.
            await Task.Run(() => DmxConnectionManager.Shared.SetKeepAlive(port));
        }
        catch (Exception ex) { _error = Services.DesktopText.Concat(Services.DesktopText.Get("UI_Cannot_change_DMX_connection_52dfdc4a"), ex.Message); }
        finally { _busy = false; RefreshState(); }
    }
}
