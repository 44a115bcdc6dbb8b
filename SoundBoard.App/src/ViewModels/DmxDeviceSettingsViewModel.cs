/*
 * Keeps the list of USB DMX devices that the settings screen offers, and writes the chosen one
 * into AppSettings. The list always starts with a placeholder made of empty strings. Scanned
 * devices follow it, and then the saved device when the scan did not find it, so a saved choice
 * stays selectable. RefreshAsync runs one scan at a time and feeds UpdateDevices, which rebuilds
 * the list, restores the selection from settings and recomputes Status.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Models;
using SoundBoard.App.Services;

namespace SoundBoard.App.ViewModels;

public sealed class DmxDeviceSettingsViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly IDmxUsbDiscovery _discovery;
    /// <summary>
    /// Set while the collection is rebuilt, so that selection changes pushed by bindings during
    /// that time do not overwrite the saved settings.
    /// </summary>
    private bool _updating;
    private bool _isBusy;
    private string _status = "";
    private DmxUsbDevice? _selected;

    public ObservableCollection<DmxUsbDevice> Devices { get; } = [];
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(CanRefresh)); } }
    public bool CanRefresh => !IsBusy;
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public DmxUsbDevice? SelectedDevice
    {
        get => _selected;
        set
        {
            // A null value is ignored, such as the one a bound list can send while it is cleared.
            // This keeps the stored device id from being wiped.
            if (_updating || value == null || !SetProperty(ref _selected, value)) return;
            _settings.DmxUsbDeviceId = value.Id;
            _settings.DmxUsbDeviceName = value.IsNone ? "" : value.Name;
            UpdateStatus();
        }
    }

    public DmxDeviceSettingsViewModel(AppSettings settings, IDmxUsbDiscovery discovery)
    {
        _settings = settings;
        _discovery = discovery;
        // Runs before any scan so the placeholder and the saved device appear at once.
        UpdateDevices([]);
    }

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // A second call while a scan is running returns at once without scanning.
        if (IsBusy || cancellationToken.IsCancellationRequested) return;
        IsBusy = true;
        try
        {
            var found = await _discovery.ScanAsync(cancellationToken);
            if (!cancellationToken.IsCancellationRequested)
                UpdateDevices(found);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                UpdateDevices([]);
                Status = DesktopText.Get("UI_USB_detection_unavailable_Try_refreshing_f47ba940");
            }
        }
        finally { IsBusy = false; }
    }

    private void UpdateDevices(IReadOnlyList<DmxUsbDevice> found)
    {
        var updated = new List<DmxUsbDevice> { new("", "", "", "", false) };
        updated.AddRange(found);
        if (!string.IsNullOrEmpty(_settings.DmxUsbDeviceId) &&
            !found.Any(d => string.Equals(d.Id, _settings.DmxUsbDeviceId, StringComparison.OrdinalIgnoreCase)))
            updated.Add(new(_settings.DmxUsbDeviceId,
                string.IsNullOrEmpty(_settings.DmxUsbDeviceName) ? DesktopText.Get("UI_Saved_USB_device_fe73601f") : _settings.DmxUsbDeviceName,
                "", "", false));
        _updating = true;
        try
        {
            // The collection is rebuilt only when the sequence differs, so a repeated identical
            // scan does not reset the bound list.
            if (!Devices.SequenceEqual(updated))
            {
                Devices.Clear();
                foreach (var device in updated) Devices.Add(device);
            }
            // Assigns the field directly to skip the setter's write to settings. It falls back to
            // the placeholder at index 0.
            _selected = Devices.FirstOrDefault(d => string.Equals(d.Id, _settings.DmxUsbDeviceId, StringComparison.OrdinalIgnoreCase)) ?? Devices[0];
            OnPropertyChanged(nameof(SelectedDevice));
            // Updates the stored name when a present device with the saved id now reports a
            // different name.
            if (_selected.IsPresent && _settings.DmxUsbDeviceName != _selected.Name)
                _settings.DmxUsbDeviceName = _selected.Name;
        }
        finally { _updating = false; }
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        var selected = SelectedDevice;
        // There are three outcomes. With a real device selected, the text gives its port if
        // present or says it is disconnected. With the placeholder selected, the text depends on
        // whether any present device was found.
        Status = selected is { IsNone: false }
            ? selected.IsPresent ? DesktopText.Format("UI_Detected_on_0_e4c7141c", selected.Port) : DesktopText.Get("UI_Selected_device_disconnected_0fe1045c")
            : Devices.Any(d => d.IsPresent) ? DesktopText.Get("UI_USB_serial_devices_detected_No_a091356a") : DesktopText.Get("UI_No_USB_serial_devices_detected_74342613");
    }
}
