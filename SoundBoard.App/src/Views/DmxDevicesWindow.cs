/*
 * Lists ESP DMX devices found by repeated scans, shows details for the selected device, and lets
 * the user save its number, name and Wi-Fi settings, start or stop an LED diagnostic, or open
 * modal dialogs for timelines, groups, battery logs, firmware and batch timeline upload. A
 * DispatcherTimer calls Scan, and the registry merges each scan result with devices seen before.
 * The flags _busy, _scanning, _refreshing and _closed coordinate the handlers: Busy(true) cancels
 * a running scan and disables controls, _refreshing mutes SelectionChanged while the list is
 * rebuilt, and _closed stops UI updates once the window has closed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

public partial class DmxDevicesWindow : Window
{
    private readonly IEspDmxDeviceService _service;
    private readonly DmxLibraryService _library;
    /// <summary>
    /// Merges scan results with earlier sightings, so the list can still hold devices that did not
    /// answer the latest scan; Scan reports that case as "DMX_NoResponses".
    /// </summary>
    private readonly EspDmxDeviceRegistry _registry = new();
    /// <summary>
    /// Cancelled when the window closes; every scan and service call uses this token or one linked
    /// to it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// UpdateInfo changes this to 2 seconds while a reachable device runs the LED diagnostic, and a
    /// failed LED call also sets it to 2.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };
    private EspFirmwareCatalog? _firmwareCatalog;
    private bool _busy, _refreshing, _closed, _scanning;
    /// <summary>
    /// Token source of the scan in flight, or null. Busy(true) and Timelines_Click cancel it so a
    /// late scan result cannot replace the list during another operation.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;

    public DmxDevicesWindow() : this(new EspDmxDeviceService(), null) { }

    public DmxDevicesWindow(IEspDmxDeviceService service, DmxLibraryService? library = null)
    {
        _service = service;
        _library = library ?? new DmxLibraryService(null);
        InitializeComponent();
        DetailHint.Text = DesktopText.Get("DMX_SelectDevice");
        // The timer starts only after the first scan finishes. The firmware check runs last so it
        // can annotate whichever device is selected by then.
        Loaded += async (_, _) =>
        {
            await Scan();
            if (!_closed) _timer.Start();
            await CheckFirmwareUpdates();
        };
        _timer.Tick += async (_, _) => await Scan();
        // _closed is set before cancelling, so continuations that resume after the cancellation
        // see it and skip all UI work.
        Closed += (_, _) =>
        {
            _closed = true;
            _timer.Stop();
            _lifetime.Cancel();
            WifiPassword.Clear();
        };
    }

    /// <summary>
    /// Recomputes every control's enabled state from _busy and the current selection; callers use
    /// Busy(_busy) to refresh this without changing the busy state. A null UsbPort makes
    /// `UsbPort?.Length &gt; 0` false, so the form and battery log stay disabled without USB.
    /// </summary>
    private void Busy(bool busy)
    {
        if (busy) _scanCancellation?.Cancel();
        _busy = busy;
        ScanButton.IsEnabled = UploadTimelinesButton.IsEnabled = !busy;
        FirmwareButton.IsEnabled = !busy;
        SaveButton.IsEnabled = !busy; Devices.IsEnabled = !busy;
        Form.IsEnabled = !busy && Devices.SelectedItems.Count == 1 && Devices.SelectedItem is EspDmxDevice d
            && d.IsReachable && d.Configurable && d.UsbPort?.Length > 0;
        var selected = Devices.SelectedItems.Count == 1 ? Devices.SelectedItem as EspDmxDevice : null;
        TimelinesButton.IsEnabled = !busy && selected is { IsReachable: true, TimelineArchiveSupported: true };
        BatteryLogButton.IsEnabled = !busy && selected is { IsReachable: true, BatteryLogSupported: true } && selected.UsbPort?.Length > 0;
        GroupsButton.IsEnabled = TimelinesButton.IsEnabled;
        DiagnosticTransport.IsEnabled = !busy;
        LedStartButton.IsEnabled = !busy && selected is { IsReachable: true, LedDiagnosticSupported: true, LedDiagnosticRunning: false };
        LedStopButton.IsEnabled = !busy && selected is { IsReachable: true, LedDiagnosticSupported: true };
    }

    private async void Scan_Click(object sender, RoutedEventArgs e) => await Scan();

    /// <summary>
    /// Stops the timer and marks busy while the modal dialog is open; state is restored only if the
    /// window is still open afterwards.
    /// </summary>
    private void BatteryLog_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || Devices.SelectedItem is not EspDmxDevice device) return;
        _timer.Stop();
        Busy(true);
        try { new DmxBatteryLogWindow(_service, device) { Owner = this }.ShowDialog(); }
        finally { if (!_closed) { Busy(false); _timer.Start(); } }
    }

    private async void Firmware_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _timer.Stop();
        Busy(true);
        try
        {
            // Passes null when nothing is selected.
            new DmxFirmwareWindow(Devices.SelectedItem as EspDmxDevice, null) { Owner = this }.ShowDialog();
        }
        finally { if (!_closed) { Busy(false); _timer.Start(); await Scan(); } }
    }

    private void UploadTimelines_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _timer.Stop();
        Busy(true);
        // Opens the batch window with an empty device array and the Wi-Fi transport.
        try { new DmxTimelineBatchWindow(_service, Array.Empty<EspDmxDevice>(), EspDmxTransport.Wifi, _library, true) { Owner = this }.ShowDialog(); }
        finally { if (!_closed) { Busy(false); _timer.Start(); } }
    }

    private async Task Scan()
    {
        // Overlapping calls from the timer, the button and Firmware_Click are dropped instead of
        // queued.
        if (_busy || _closed || _scanning) return;
        _scanning = true;
        // Linked to _lifetime, so either closing the window or Busy(true) can cancel this scan.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _scanCancellation = cancellation;
        try
        {
            var scan = await _service.ScanAsync(cancellation.Token);
            // A result that arrives after cancellation is discarded, so it cannot overwrite the
            // state of an operation that began meanwhile.
            if (_closed || cancellation.IsCancellationRequested) return;
            var devices = _registry.Update(scan.Devices, DateTimeOffset.UtcNow);
            // The registry returns new objects, so the primary selection and any extra selections
            // are recorded by Id and restored onto the new items.
            var selected = (Devices.SelectedItem as EspDmxDevice)?.Id;
            var selectedIds = Devices.SelectedItems.Cast<EspDmxDevice>().Select(x => x.Id).ToList();
            // Keeps the selection changes below from clearing the form and password through
            // SelectionChanged.
            _refreshing = true;
            Devices.ItemsSource = devices;
            Devices.SelectedItem = devices.FirstOrDefault(d => d.Id == selected);
            foreach (var x in devices.Where(x => x.Id != selected && selectedIds.Contains(x.Id)).ToList())
                Devices.SelectedItems.Add(x);
            _refreshing = false;
            // A refresh may replace the selection. Never expose editing
            // controls for stale or multiple selections because Save is singular.
            if (Devices.SelectedItem is null)
            {
                Form.IsEnabled = false; DetailHint.Text = DesktopText.Get("DMX_SelectDevice");
                DeviceInfo.Text = ""; LedStatus.Text = "";
                DeviceName.Clear(); DeviceNumber.Clear(); Ssid.Clear(); WifiPassword.Clear();
            }
            else if (Devices.SelectedItems.Count == 1)
            {
                UpdateInfo((EspDmxDevice)Devices.SelectedItem);
            }
            else MultiSelectionInfo();
            // Only numbers above zero count, since zero means unset; for example, two scanned
            // devices both reporting 3 add the conflict line. It checks the raw scan, not the
            // merged list.
            var conflicts = scan.Devices.Where(d => d.Number > 0).GroupBy(d => d.Number).Any(g => g.Count() > 1);
            // An empty scan with an empty list gives "DMX_NoDevices"; an empty scan while the
            // registry still lists devices gives "DMX_NoResponses"; otherwise "DMX_AutoScan".
            // Lines for failed USB or network scans and for number conflicts are appended.
            Status.Text = DesktopText.Get(scan.Devices.Count == 0 ? (devices.Count == 0 ? "DMX_NoDevices" : "DMX_NoResponses") : "DMX_AutoScan")
                + (scan.UsbFailed ? "\n" + DesktopText.Get("DMX_UsbScanFailed") : "")
                + (scan.NetworkFailed ? "\n" + DesktopText.Get("DMX_NetworkScanFailed") : "")
                + (conflicts ? "\n" + DesktopText.Get("DMX_NumberConflict") : "");
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_closed && !cancellation.IsCancellationRequested)
                Status.Text = DesktopText.Get("DMX_ScanFailed");
        }
        finally
        {
            // Resets the flags even after an exception, then refreshes the enabled state because
            // the selection may have changed.
            _scanCancellation = null; _refreshing = false; _scanning = false;
            if (!_closed) Busy(_busy);
        }
    }

    /// <summary>
    /// Any failure is ignored and leaves _firmwareCatalog null, so UpdateInfo shows no update line.
    /// </summary>
    private async Task CheckFirmwareUpdates()
    {
        try
        {
            _firmwareCatalog = await new EspFirmwareUpdates(null).CheckAsync(_lifetime.Token);
            if (!_closed && Devices.SelectedItem is EspDmxDevice device) UpdateInfo(device);
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    private void UpdateInfo(EspDmxDevice d)
    {
        _timer.Interval = TimeSpan.FromSeconds(d.IsReachable && d.LedDiagnosticRunning ? 2 : 10);
        // An LedError of "" or "ESP_OK" counts as no error; any other value shows "DMX_LedError".
        LedStatus.Text = DesktopText.Get(!d.IsReachable ? "DMX_Unreachable"
            : !d.LedDiagnosticSupported ? "DMX_LedUnavailable"
            : d.LedError is "" or "ESP_OK" ? (d.LedDiagnosticRunning ? "DMX_LedRunning" : "DMX_LedIdle") : "DMX_LedError");
        DetailHint.Text = DesktopText.Get(!d.IsReachable ? "DMX_LastKnownDetails"
            : !d.Configurable ? "DMX_UpdateFirmware" : d.UsbPort.Length == 0 ? "DMX_ConnectUsb" : "DMX_ConfigureHelp");
        DeviceInfo.Text = $"{d.Firmware}\nID: {d.Id}\n{d.Connection}\nIP: {d.Ip}\nWi-Fi: {d.Ssid}\n{d.State}\n{d.CommunicationState}";
        WifiDetails.Text = d.WifiDetails;
        // Uses the first catalog release for the device's hardware and announces it only when
        // IsNewer says it beats the installed firmware.
        var update = _firmwareCatalog?.Releases.FirstOrDefault(r => r.Hardware == EspFirmwareUpdates.HardwareFor(d));
        FirmwareLabel.Text = DesktopText.Get("DMX_Flash");
        if (update is not null && EspFirmwareUpdates.IsNewer(update, d.Firmware))
        {
            DeviceInfo.Text += "\n" + DesktopText.Format("DMX_FirmwareUpdate", update.Version);
            FirmwareLabel.Text = DesktopText.Format("DMX_FirmwareUpdate", update.Version);
        }
    }

    private void SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made by Scan or RunLed while they rebuild the list.
        if (_refreshing) return;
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
            Form.IsEnabled = false;
            WifiDetails.Text = "";
            Busy(_busy);
            return;
        }
        // A number of 0 shows as an empty box.
        DeviceNumber.Text = d.Number == 0 ? "" : d.Number.ToString();
        DeviceName.Text = d.Name;
        Ssid.Text = d.Ssid;
        // Devices without an SSID start with the Wi-Fi change box checked, so a network can be
        // entered at once.
        ChangeWifi.IsChecked = d.Ssid.Length == 0;
        UpdateInfo(d);
        Busy(_busy);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || Devices.SelectedItems.Count != 1 || Devices.SelectedItem is not EspDmxDevice d) return;
        // Text that does not parse leaves number at 0.
        int.TryParse(DeviceNumber.Text, out var number);
        // SSID and password are sent only when ChangeWifi is checked; otherwise both are null.
        var config = new EspDmxConfiguration(
            number, DeviceName.Text.Trim(),
            ChangeWifi.IsChecked == true ? Ssid.Text : null,
            ChangeWifi.IsChecked == true ? WifiPassword.Password : null);
        if (!EspDmxDeviceService.IsValid(config))
        {
            Status.Text = DesktopText.Get("DMX_InvalidConfig");
            return;
        }
        // Compares against every other listed device, including last-known ones that did not
        // answer the latest scan.
        if (Devices.Items.Cast<EspDmxDevice>().Any(x => x.Id != d.Id && x.Number == number))
        {
            Status.Text = DesktopText.Get("DMX_NumberConflict");
            return;
        }

        Busy(true);
        try
        {
            await _service.SaveAsync(d, config, _lifetime.Token);
            if (!_closed)
            {
                Status.Text = DesktopText.Get("DMX_Saved");
                WifiPassword.Clear();
                ChangeWifi.IsChecked = false;
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_closed) Status.Text = DesktopText.Get("DMX_SaveFailed");
        }
        finally { if (!_closed) Busy(false); }
    }

    private async void LedStart_Click(object sender, RoutedEventArgs e) => await RunLed(true);

    private void Groups_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || Devices.SelectedItem is not EspDmxDevice device) return;
        _timer.Stop();
        Busy(true);
        try { new DmxDeviceGroupsWindow(_service, device, _library) { Owner = this }.ShowDialog(); }
        finally { if (!_closed) { Busy(false); _timer.Start(); } }
    }

    /// <summary>
    /// Unlike the other dialog handlers, this does not call Busy; it stops the timer and cancels
    /// the running scan directly.
    /// </summary>
    private void Timelines_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || Devices.SelectedItems.Count != 1 || Devices.SelectedItem is not EspDmxDevice device
            || !device.IsReachable || !device.TimelineArchiveSupported) return;
        _timer.Stop();
        _scanCancellation?.Cancel();
        // Index 1 maps to USB, 2 to Wi-Fi, and any other index to Automatic.
        var requested = DiagnosticTransport.SelectedIndex switch
        {
            1 => EspDmxTransport.Usb,
            2 => EspDmxTransport.Wifi,
            _ => EspDmxTransport.Automatic
        };
        new DmxDeviceTimelinesWindow(_service, device, requested, _library) { Owner = this }.ShowDialog();
        if (!_closed) _timer.Start();
    }

    /// <summary>
    /// Clears the per-device fields because Save and the LED buttons act on exactly one device.
    /// </summary>
    private void MultiSelectionInfo()
    {
        DetailHint.Text = DesktopText.Format("DMX_BatchTargets", Devices.SelectedItems.Count);
        DeviceInfo.Text = DesktopText.Get("DMX_BatchDeviceHelp");
        WifiDetails.Text = "";
        LedStatus.Text = "";
        DeviceName.Clear(); DeviceNumber.Clear(); Ssid.Clear(); WifiPassword.Clear();
    }
    private async void LedStop_Click(object sender, RoutedEventArgs e) => await RunLed(false);

    private async Task RunLed(bool start)
    {
        if (_busy || Devices.SelectedItems.Count != 1 || Devices.SelectedItem is not EspDmxDevice d) return;
        var requested = DiagnosticTransport.SelectedIndex switch
        {
            1 => EspDmxTransport.Usb,
            2 => EspDmxTransport.Wifi,
            _ => EspDmxTransport.Automatic
        };
        EspDmxTransport selected;
        try
        {
            // Throws InvalidOperationException when the requested transport cannot reach this
            // device; nothing is sent and the busy state is not entered.
            selected = EspDmxDeviceService.ResolveTransport(d, requested);
        }
        catch (InvalidOperationException)
        {
            LedStatus.Text = DesktopText.Get("DMX_TransportUnavailable");
            return;
        }
        Busy(true);
        try
        {
            var updated = await _service.LedDiagnosticAsync(d, start, _lifetime.Token, selected);
            if (_closed) return;
            // The reply goes through the registry so the list entry carries the same merged state
            // that a scan would give.
            updated = _registry.Observe(updated, DateTimeOffset.UtcNow);
            // Replaces only the entry with the matching Id and keeps the order of the list.
            var devices = Devices.Items.Cast<EspDmxDevice>().Select(d => d.Id == updated.Id ? updated : d).ToArray();
            _refreshing = true;
            Devices.ItemsSource = devices;
            Devices.SelectedItem = updated;
            _refreshing = false;
            UpdateInfo(updated);
            TransportStatus.Text = DesktopText.Format("DMX_TransportConfirmed",
                selected == EspDmxTransport.Usb ? "USB" : "Wi-Fi");
            Status.Text = DesktopText.Get(start ? "DMX_LedStarted" : "DMX_LedStopped");
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_closed)
            {
                TransportStatus.Text = "";
                LedStatus.Text = DesktopText.Get("DMX_LedFailed");
                // After a failure the next scan comes sooner, so the shown LED state is refreshed
                // quickly.
                _timer.Interval = TimeSpan.FromSeconds(2);
            }
        }
        finally
        {
            // Reset here as well, in case an exception occurred between setting and clearing the
            // flag.
            _refreshing = false;
            if (!_closed) Busy(false);
        }
    }
}
