/*
 * A settings panel that mirrors the shared DMX keep-alive state and the main view model's button
 * output choices, re-reading both every half second while loaded. Turning keep-alive on first asks
 * for confirmation, then scans USB DMX devices for the configured id and hands the matching port
 * to the connection manager; turning it off hands over null. During that work, _busy freezes
 * RefreshState so the status text set by the click stays visible. A failure is kept in _error,
 * which then replaces the manager's status until the next toggle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views.Controls
{
    public partial class DmxKeepAliveSettingsView : UserControl
    {
        readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
        bool _busy;
        string? _error;
        /// <summary>
        /// Set while RefreshState writes the check boxes, so the Changed events this triggers do
        /// not write those values back into the settings.
        /// </summary>
        bool _refreshingOutput;
        void Output_Changed(object sender, RoutedEventArgs e)
        {
            if (_refreshingOutput || DataContext is not ViewModels.MainWindowViewModel viewModel) return;
            viewModel.AppSettings.DmxButtonsUseUsb = ButtonUsbOutput.IsChecked == true;
            viewModel.AppSettings.DmxButtonsUseWifi = ButtonWifiOutput.IsChecked == true;
            RefreshState();
        }

        void Devices_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ViewModels.MainWindowViewModel viewModel) return;
            var window = new DmxDevicesWindow(new EspDmxDeviceService(), new DmxLibraryService(viewModel.DmxLibraryRoot))
            { Owner = Window.GetWindow(this) };
            window.ShowDialog();
            // Refreshes as soon as the modal window closes instead of waiting for the next tick.
            RefreshState();
        }

        public DmxKeepAliveSettingsView()
        {
            InitializeComponent();
            _timer.Tick += (_, _) => RefreshState();
            Loaded += (_, _) => { RefreshState(); _timer.Start(); };
            Unloaded += (_, _) => _timer.Stop();
            RefreshState();
        }
        void RefreshState()
        {
            if (_busy) return;
            if (DataContext is ViewModels.MainWindowViewModel viewModel)
            {
                _refreshingOutput = true;
                try
                {
                    // The check boxes show what DmxButtonOutput derives from the settings and
                    // library root, not the raw flags written by Output_Changed.
                    var usesWifi = DmxButtonOutput.UsesWifi(viewModel.AppSettings, viewModel.DmxLibraryRoot);
                    var usesUsb = DmxButtonOutput.UsesUsb(viewModel.AppSettings, viewModel.DmxLibraryRoot);
                    ButtonUsbOutput.IsChecked = usesUsb;
                    ButtonWifiOutput.IsChecked = usesWifi;
                    var description = new List<string>();
                    if (usesUsb)
                        description.Add("USB / DMX: " + (string.IsNullOrWhiteSpace(viewModel.AppSettings.DmxUsbDeviceId)
                            ? DesktopText.Get("UI_Select_a_USB_DMX_device_f08a5a31")
                            : viewModel.AppSettings.DmxUsbDeviceName));
                    // Wi-Fi adds no line of its own. The disabled notice appears only when neither
                    // output is used, and an empty text collapses the label.
                    if (!usesUsb && !usesWifi)
                        description.Add(DesktopText.Get("DMX_EditorOutputsDisabled"));
                    ButtonOutputDevice.Text = string.Join(Environment.NewLine, description);
                    ButtonOutputDevice.Visibility = string.IsNullOrEmpty(ButtonOutputDevice.Text) ? Visibility.Collapsed : Visibility.Visible;
                }
                catch
                {
                    // Any failure while reading the outputs shows a generic sync error instead of
                    // escaping from the timer tick.
                    ButtonOutputDevice.Text = DesktopText.Get("DMX_SyncSettingsError");
                    ButtonOutputDevice.Visibility = Visibility.Visible;
                }
                finally { _refreshingOutput = false; }
            }
            var state = DmxConnectionManager.Shared.State;
            KeepAliveToggle.IsChecked = state.Enabled;
            KeepAliveToggle.IsEnabled = true;
            // Device selection stays locked while keep-alive is enabled.
            DeviceSettings.IsEnabled = !state.Enabled;
            DesktopText.Set(KeepAliveStatus, "Text", _error ?? state.Status);
        }

        async void Toggle_Click(object sender, RoutedEventArgs e)
        {
            // WPF has already flipped the toggle on click, so calling RefreshState before
            // returning resets it to the manager's real state.
            if (_busy || DataContext is not ViewModels.MainWindowViewModel viewModel) { RefreshState(); return; }
            var wantsDeviceHold = KeepAliveToggle.IsChecked == true;
            if (wantsDeviceHold && !DmxKeepAliveConfirmation.Confirm(Window.GetWindow(this)))
            { RefreshState(); return; }
            _busy = true;
            _error = null;
            KeepAliveToggle.IsEnabled = DeviceSettings.IsEnabled = false;
            DesktopText.Set(KeepAliveStatus, "Text", wantsDeviceHold
                ? DesktopText.Get("UI_Connecting_5f04ae9e")
                : DesktopText.Get("UI_Disconnecting_idle_output_9ded704f"));
            try
            {
                string? port = null;
                if (wantsDeviceHold)
                {
                    var deviceId = viewModel.AppSettings.DmxUsbDeviceId;
                    var found = await new DmxUsbDiscovery().ScanAsync(CancellationToken.None);
                    // Only a device that is present and whose id matches, ignoring case, yields a
                    // port. For example, if the configured device is unplugged, this throws, and
                    // the message ends up in _error.
                    port = found.FirstOrDefault(d => d.IsPresent &&
                        string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase))?.Port;
                    if (port == null)
                        throw new InvalidOperationException(DesktopText.Get("UI_Select_an_available_USB_DMX_5c1b90fc"));
                }
                await Task.Run(() => DmxConnectionManager.Shared.SetKeepAlive(port));
            }
            catch (Exception ex)
            {
                _error = DesktopText.Concat(DesktopText.Get("UI_Cannot_change_DMX_connection_52dfdc4a"), ex.Message);
            }
            finally { _busy = false; RefreshState(); }
        }
    }
}
