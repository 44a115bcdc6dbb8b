/*
 * Shows the ESP DMX devices found by repeated scans, lets the user configure one selected device,
 * starts and stops its LED diagnostic, and opens modal dialogs for timelines, groups and batch
 * timeline upload. A scan runs when the window loads and then on every timer tick. Each scan's
 * results are merged through the registry, the list is rebound and the previous selection is
 * restored by Id. Four flags keep the UI consistent: _busy blocks new work, _scanning stops scans
 * from overlapping, _refreshing mutes SelectionChanged while the list is rebound, and _closed
 * stops UI writes once the window has closed.
 */
using System.Windows;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

public partial class DmxDevicesWindow : Window
{
    private readonly IEspDmxDeviceService _service;
    private readonly DmxLibraryService _library;
    private readonly EspDmxDeviceRegistry _registry = new();
    /// <summary>
    /// Cancelled when the window closes. Scans link their own source to it, and save and LED calls
    /// pass its token directly, so pending service calls end with the window.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Defaults to 10 seconds. UpdateInfo drops it to 2 seconds while a reachable device runs its
    /// LED diagnostic, and a failed LED command also sets 2 seconds.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// _scanning matters because a timer tick can arrive while an earlier awaited scan is still
    /// pending; without it two scans would rebind the list at the same time.
    /// </summary>
    private bool _busy, _refreshing, _closed, _scanning;
    /// <summary>
    /// Holds the running scan's linked source so that Busy(true) and Timelines_Click can cancel
    /// that scan; it is null between scans.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;

    public DmxDevicesWindow() : this(new EspDmxDeviceService()) { }

    public DmxDevicesWindow(IEspDmxDeviceService service, DmxLibraryService? library = null)
    {
        _service = service;
        _library = library ?? new DmxLibraryService(null);
        InitializeComponent();
        DetailHint.Text = DesktopText.Get("DMX_SelectDevice");
        // The first scan completes before the timer starts, so the first tick comes about 10
        // seconds after that scan. If the window closes during the scan, the timer is never
        // started.
        Loaded += async (_, _) => { await Scan(); if (!_closed) _timer.Start(); };
        _timer.Tick += async (_, _) => await Scan();
        Closed += (_, _) => { _closed = true; _timer.Stop(); _lifetime.Cancel(); WifiPassword.Clear(); };
    }

    /// <summary>
    /// Recomputes every control's enabled state from the busy flag and the current selection.
    /// Callers pass _busy itself just to refresh the state after the selection changes. For
    /// example, the form is enabled only for a single selected device that is reachable,
    /// configurable and has a non-empty USB port.
    /// </summary>
    private void Busy(bool busy)
    {
        if (busy) _scanCancellation?.Cancel();
        _busy = busy;
        ScanButton.IsEnabled = SaveButton.IsEnabled = Devices.IsEnabled = UploadTimelinesButton.IsEnabled = !busy;
        Form.IsEnabled = !busy && Devices.SelectedItems.Count == 1 &&
            Devices.SelectedItem is EspDmxDevice { IsReachable: true, Configurable: true, UsbPort.Length: > 0 };
        var selectedTimelineDevice = Devices.SelectedItems.Count == 1 ? Devices.SelectedItem as EspDmxDevice : null;
        TimelinesButton.IsEnabled = !busy && selectedTimelineDevice is { IsReachable: true, TimelineArchiveSupported: true };
        GroupsButton.IsEnabled = TimelinesButton.IsEnabled;
        DiagnosticTransport.IsEnabled = !busy;
        LedStartButton.IsEnabled = !busy && selectedTimelineDevice is
            { IsReachable: true, LedDiagnosticSupported: true, LedDiagnosticRunning: false };
        LedStopButton.IsEnabled = !busy && selectedTimelineDevice is { IsReachable: true, LedDiagnosticSupported: true };
    }

    private async void Scan_Click(object sender, RoutedEventArgs e) => await Scan();

    private void UploadTimelines_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        // The timer is stopped and the window marked busy while the modal dialog is open, so
        // background scans cannot rebind the list underneath it. The finally block restores both
        // unless the window has closed.
        _timer.Stop();
        Busy(true);
        try
        {
            new DmxTimelineBatchWindow(_service, Array.Empty<EspDmxDevice>(), EspDmxTransport.Wifi, _library, allowWifiFirmwareUpdate: true)
            {
                Owner = this
            }.ShowDialog();
        }
        finally
        {
            if (!_closed)
            {
                Busy(false);
                _timer.Start();
            }
        }
    }

    private async Task Scan()
    {
        // Timer ticks, button clicks and the Loaded handler can all get here, and this guard lets
        // only one scan run at a time and none while busy.
        if (_busy || _closed || _scanning)
            return;
        _scanning = true;
        // The linked source is cancelled either by the window closing or by another operation
        // calling Busy(true) through _scanCancellation.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            _scanCancellation = cancellation;
            EspDmxScan result;
            IReadOnlyList<EspDmxDevice> registered;
            bool conflict;
            try
            {
                result = await _service.ScanAsync(cancellation.Token);
                // A scan that finishes after being cancelled is thrown away, so a stale result
                // never replaces the list.
                if (_closed || cancellation.IsCancellationRequested)
                    return;
                // The registry result can still list devices when this scan found none; in that
                // case the status below is DMX_NoResponses rather than DMX_NoDevices.
                registered = _registry.Update(result.Devices, DateTimeOffset.UtcNow);
                var selected = Devices.SelectedItems.Cast<EspDmxDevice>().Select(d => d.Id).ToHashSet();
                _refreshing = true;
                Devices.ItemsSource = registered;
                // The selection is matched by Id because the registry returns new objects; a
                // device that vanished drops out of the selection.
                foreach (var d in registered.Where(d => selected.Contains(d.Id)))
                    Devices.SelectedItems.Add(d);
                _refreshing = false;
                // After the selection is restored, the detail area is set up for three cases: no
                // selection clears every field, one device shows its details, and several devices
                // show the batch hint.
                if (Devices.SelectedItem is null)
                {
                    Form.IsEnabled = false;
                    DetailHint.Text = DesktopText.Get("DMX_SelectDevice");
                    DeviceInfo.Text = LedStatus.Text = "";
                    DeviceName.Clear(); DeviceNumber.Clear(); Ssid.Clear(); WifiPassword.Clear();
                }
                else if (Devices.SelectedItems.Count == 1)
                {
                    UpdateInfo((EspDmxDevice)Devices.SelectedItem);
                }
                else
                {
                    MultiSelectionInfo();
                }
                // Only numbers above zero count, since 0 is shown as blank. For example, numbers
                // 3, 3, 0, 0 report a conflict, while 0, 0, 5 do not.
                conflict = result.Devices.Where(d => d.Number > 0).GroupBy(d => d.Number).Any(g => g.Count() > 1);
                // The status is one base message followed by an extra line for each failed USB
                // scan, failed network scan or number conflict.
                Status.Text = DesktopText.Get(result.Devices.Count == 0
                    ? registered.Count == 0 ? "DMX_NoDevices" : "DMX_NoResponses" : "DMX_AutoScan") +
                    (result.UsbFailed ? "\n" + DesktopText.Get("DMX_UsbScanFailed") : "") +
                    (result.NetworkFailed ? "\n" + DesktopText.Get("DMX_NetworkScanFailed") : "") +
                    (conflict ? "\n" + DesktopText.Get("DMX_NumberConflict") : "");
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from closing the window or from another operation taking
                // over, so it is left silent.
                return;
            }
            catch
            {
                if (!_closed && !cancellation.IsCancellationRequested)
                    Status.Text = DesktopText.Get("DMX_ScanFailed");
            }
        }
        finally
        {
            // The flags are reset here even on early returns. Busy(_busy) then reapplies the
            // control state for the rebuilt list and selection.
            _scanCancellation = null;
            _refreshing = false;
            _scanning = false;
            if (!_closed)
                Busy(_busy);
        }
    }

    private void UpdateInfo(EspDmxDevice d)
    {
        _timer.Interval = TimeSpan.FromSeconds(d.IsReachable && d.LedDiagnosticRunning ? 2 : 10);
        // The checks run in order: unreachable, then unsupported, then the error code. An empty
        // LedError or "ESP_OK" counts as no error and shows running or idle.
        LedStatus.Text = DesktopText.Get(!d.IsReachable ? "DMX_Unreachable"
            : !d.LedDiagnosticSupported ? "DMX_LedUnavailable"
            : d.LedError is "" or "ESP_OK" ? d.LedDiagnosticRunning ? "DMX_LedRunning" : "DMX_LedIdle"
            : "DMX_LedError");
        DetailHint.Text = DesktopText.Get(!d.IsReachable ? "DMX_LastKnownDetails"
            : !d.Configurable ? "DMX_UpdateFirmware" : d.UsbPort.Length == 0 ? "DMX_ConnectUsb" : "DMX_ConfigureHelp");
        DeviceInfo.Text = $"{d.Firmware}\nID: {d.Id}\n{d.Connection}\nIP: {d.Ip}\nWi-Fi: {d.Ssid}\n{d.State}\n{d.CommunicationState}";
        WifiDetails.Text = d.WifiDetails;
    }

    private void SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Rebinding the list raises selection events, and handling them would clear the fields and
        // the typed password.
        if (_refreshing)
            return;
        TransportStatus.Text = "";
        WifiPassword.Clear();
        if (Devices.SelectedItems.Count > 1)
        {
            MultiSelectionInfo();
            Busy(_busy);
            return;
        }
        if (Devices.SelectedItem is not EspDmxDevice d)
        {
            Form.IsEnabled = false; WifiDetails.Text = "";
            Busy(_busy);
            return;
        }
        // A number of 0 is shown as an empty box. The Wi-Fi change box starts checked when the
        // device has no SSID.
        DeviceNumber.Text = d.Number == 0 ? "" : d.Number.ToString();
        DeviceName.Text = d.Name;
        Ssid.Text = d.Ssid;
        ChangeWifi.IsChecked = d.Ssid.Length == 0;
        UpdateInfo(d);
        Busy(_busy);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || Devices.SelectedItems.Count != 1 || Devices.SelectedItem is not EspDmxDevice device)
            return;
        // If the text does not parse, number stays 0 and the validity check decides whether to
        // accept it.
        int.TryParse(DeviceNumber.Text, out int number);
        // The SSID and password are sent only when the Wi-Fi change box is checked. Otherwise both
        // are null.
        var configuration = new EspDmxConfiguration(number, DeviceName.Text.Trim(),
            ChangeWifi.IsChecked == true ? Ssid.Text : null,
            ChangeWifi.IsChecked == true ? WifiPassword.Password : null);
        if (!EspDmxDeviceService.IsValid(configuration))
        {
            Status.Text = DesktopText.Get("DMX_InvalidConfig");
            return;
        }
        // The parsed number is compared against every other device currently listed, matched by
        // Id, before anything is sent.
        if (Devices.Items.Cast<EspDmxDevice>().Any(x => x.Id != device.Id && x.Number == number))
        {
            Status.Text = DesktopText.Get("DMX_NumberConflict");
            return;
        }
        Busy(true);
        try
        {
            await _service.SaveAsync(device, configuration, _lifetime.Token);
            if (!_closed)
            {
                Status.Text = DesktopText.Get("DMX_Saved");
                WifiPassword.Clear();
                ChangeWifi.IsChecked = false;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (!_closed)
                Status.Text = DesktopText.Get("DMX_SaveFailed");
        }
        finally
        {
            if (!_closed)
                Busy(false);
        }
    }

    private async void LedStart_Click(object sender, RoutedEventArgs e) => await RunLed(true);
    private void Groups_Click(object sender, RoutedEventArgs e)
    {
        // The dialog receives the current SelectedItem. The timer stays stopped and the window
        // busy until the dialog closes.
        if (_busy || Devices.SelectedItem is not EspDmxDevice device)
            return;
        _timer.Stop();
        Busy(true);
        try
        {
            new DmxDeviceGroupsWindow(_service, device, _library)
            {
                Owner = this
            }.ShowDialog();
        }
        finally
        {
            if (!_closed)
            {
                Busy(false);
                _timer.Start();
            }
        }
    }

    private void Timelines_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || Devices.SelectedItems.Count != 1 || Devices.SelectedItem is not EspDmxDevice { IsReachable: true, TimelineArchiveSupported: true } device)
            return;
        _timer.Stop();
        // A running scan is cancelled, but the window is not marked busy here; the modal dialog
        // blocks input to it instead.
        _scanCancellation?.Cancel();
        // Index 1 maps to USB, index 2 to Wi-Fi, and any other index to Automatic. RunLed uses the
        // same mapping.
        var transport = DiagnosticTransport.SelectedIndex switch { 1 => EspDmxTransport.Usb, 2 => EspDmxTransport.Wifi, _ => EspDmxTransport.Automatic };
        new DmxDeviceTimelinesWindow(_service, device, transport, _library)
        {
            Owner = this
        }.ShowDialog();
        if (!_closed)
            _timer.Start();
    }

    /// <summary>
    /// Clears the single-device fields so that no values from an earlier selection remain visible
    /// for a batch selection.
    /// </summary>
    private void MultiSelectionInfo()
    {
        DetailHint.Text = DesktopText.Format("DMX_BatchTargets", Devices.SelectedItems.Count);
        DeviceInfo.Text = DesktopText.Get("DMX_BatchDeviceHelp");
        WifiDetails.Text = LedStatus.Text = "";
        DeviceName.Clear();
        DeviceNumber.Clear();
        Ssid.Clear();
        WifiPassword.Clear();
    }

    private async void LedStop_Click(object sender, RoutedEventArgs e) => await RunLed(false);

    private async Task RunLed(bool start)
    {
        if (_busy || Devices.SelectedItems.Count != 1 || Devices.SelectedItem is not EspDmxDevice device)
            return;
        EspDmxTransport requested = DiagnosticTransport.SelectedIndex switch { 1 => EspDmxTransport.Usb, 2 => EspDmxTransport.Wifi, _ => EspDmxTransport.Automatic };
        EspDmxTransport selected;
        // ResolveTransport throws InvalidOperationException when the requested transport cannot
        // reach this device. The message is shown without entering the busy state.
        try { selected = EspDmxDeviceService.ResolveTransport(device, requested); }
        catch (InvalidOperationException)
        {
            LedStatus.Text = DesktopText.Get("DMX_TransportUnavailable");
            return;
        }
        Busy(true);
        try
        {
            EspDmxDevice updated = await _service.LedDiagnosticAsync(device, start, _lifetime.Token, selected);
            if (_closed)
                return;
            // The returned device goes through the registry and replaces the listed device with
            // the same Id. The list is then rebound under _refreshing, so SelectionChanged does
            // not reset the form.
            updated = _registry.Observe(updated, DateTimeOffset.UtcNow);
            EspDmxDevice[] all = Devices.Items.Cast<EspDmxDevice>().Select(d => d.Id == updated.Id ? updated : d).ToArray();
            _refreshing = true;
            Devices.ItemsSource = all;
            Devices.SelectedItem = updated;
            _refreshing = false;
            UpdateInfo(updated);
            TransportStatus.Text = DesktopText.Format("DMX_TransportConfirmed", selected == EspDmxTransport.Usb ? "USB" : "Wi-Fi");
            Status.Text = DesktopText.Get(start ? "DMX_LedStarted" : "DMX_LedStopped");
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (!_closed)
            {
                TransportStatus.Text = "";
                LedStatus.Text = DesktopText.Get("DMX_LedFailed");
                // After a failure, polling switches to every 2 seconds so the LED state refreshes
                // sooner.
                _timer.Interval = TimeSpan.FromSeconds(2);
            }
        }
        finally
        {
            // Reset again here because an exception while rebinding would otherwise leave
            // SelectionChanged muted.
            _refreshing = false;
            if (!_closed)
                Busy(false);
        }
    }
}
