/*
 * Turns DMX timeline and USB-device data into bindable view-model state, and builds one fixed
 * fixture profile. DmxChannelSelection merges matching DmxTimelineValue instances from several
 * timeline segments into one editable row: it writes edits to each of them and re-raises their
 * change events. DmxDeviceSettingsViewModel scans for USB devices, rebuilds its list around a
 * blank first entry and the saved device, and writes the chosen device straight into AppSettings.
 * DmxTimelineValue holds one channel value and its rules, which can change the channel's effective
 * function depending on other channels' values.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Models;
using SoundBoard.App.Services;

namespace SoundBoard.App.ViewModels;

public sealed class DmxChannelSelection : ObservableObject, IDisposable
{
    /// <summary>
    /// Values from every segment that share this row's key. The constructor subscribes to each of
    /// them, and Dispose unsubscribes, so each value keeps this row alive until Dispose is called.
    /// </summary>
    private readonly DmxTimelineValue[] _targets;
    public string Name { get; }
    public string Function { get; }
    public bool IsEnabled { get; }
    public DmxChannelSelection(DmxTimelineValue example, DmxTimelineValue[] targets, bool enabled)
    {
        Name = example.Name;
        Function = example.Function;
        _targets = targets;
        IsEnabled = enabled;
        foreach (var v in targets) v.PropertyChanged += Changed;
    }
    public bool CanInherit => _targets.Any(v => v.CanInherit);
    public bool? IsOverride
    {
        // Returns the shared flag when all targets agree, and null when they differ, which gives
        // an indeterminate state. With no targets the count is 0, so FirstOrDefault also yields
        // null.
        get => _targets.Select(v => v.IsOverride).Distinct().Count() <= 1 ? _targets.FirstOrDefault()?.IsOverride : null;
        // A null (indeterminate) assignment or a disabled row changes nothing.
        set { if (value.HasValue && IsEnabled) foreach (var v in _targets) v.IsOverride = value.Value; }
    }
    public string DisplayValue
    {
        // Shows a number only when every target holds the same value; otherwise it shows the
        // localized mixed text.
        get => _targets.Select(v => v.Value).Distinct().Count() <= 1 ? Value.ToString() : DesktopText.Get("UI_Mixed_f340b6d6");
        set
        {
            // Writing back the text already shown, such as the mixed text, is a no-op instead of a
            // parse error.
            if (value == DisplayValue) return;
            if (!int.TryParse(value, out var next) || next is < 0 or > 255)
                throw new ArgumentException(DesktopText.Get("UI_Enter_a_whole_number_from_d1fbada2"));
            Value = next;
        }
    }
    public int Value
    {
        // Reads only the first target; DisplayValue is what decides whether that value stands for
        // them all.
        get => _targets.FirstOrDefault()?.Value ?? 0;
        // Sets IsOverride explicitly, because DmxTimelineValue.Value marks an override only when
        // CanInherit is set and the value actually changes. Setting 300 stores 255 in every
        // target.
        set { if (IsEnabled) foreach (var v in _targets) { v.Value = Math.Clamp(value, 0, 255); v.IsOverride = true; } }
    }
    private void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    { OnPropertyChanged(nameof(Value)); OnPropertyChanged(nameof(DisplayValue)); OnPropertyChanged(nameof(IsOverride)); }
    public void Dispose() { foreach (var v in _targets) v.PropertyChanged -= Changed; }
    /// <summary>
    /// The key is Function plus "|" plus the upper-cased name. For the listed colour and dimmer
    /// functions the name part is empty, unless some segment has two channels with that function.
    /// So "Red" channels named differently in two segments merge under "Red|", but a segment with
    /// two Red channels splits them by name.
    /// </summary>
    public static List<DmxChannelSelection> Create(IReadOnlyList<DmxTimelineSegment> segments)
        => segments.SelectMany(s => s.Values).GroupBy(v => v.Function + "|" + (segments.Any(s => s.Values.Count(c => c.Function == v.Function) > 1) || v.Function is not ("Red" or "Green" or "White" or "Amber" or "Blue" or "UV" or "Dimmer") ? v.Name.ToUpperInvariant() : ""))
            .Select(group =>
            {
                // Rebuilds the same key per segment, so this expression must stay identical to the
                // grouping key above. The row is editable only when every segment has exactly one
                // match. For example, lengths [1,0,1] disable it.
                var columns = segments.Select(s => s.Values.Where(v => string.Concat(v.Function, "|", segments.Any(t => t.Values.Count(c => c.Function == v.Function) > 1) || v.Function is not ("Red" or "Green" or "White" or "Amber" or "Blue" or "UV" or "Dimmer") ? v.Name.ToUpperInvariant() : "") == group.Key).ToArray()).ToArray();
                return new DmxChannelSelection(group.First(), columns.SelectMany(v => v).ToArray(), columns.All(v => v.Length == 1));
            }).ToList();
}

public sealed class DmxDeviceSettingsViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly Services.IDmxUsbDiscovery _discovery;
    /// <summary>
    /// _updating stops the SelectedDevice setter from writing settings while the list is rebuilt.
    /// </summary>
    private bool _updating, _isBusy;
    public ObservableCollection<Services.DmxUsbDevice> Devices { get; } = [];
    private Services.DmxUsbDevice? _selected;

    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(CanRefresh)); } }
    public bool CanRefresh => !IsBusy;
    private string _status = "";
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public Services.DmxUsbDevice? SelectedDevice
    {
        get => _selected;
        set
        {
            // Null is ignored, so clearing the bound list cannot wipe the saved device.
            if (_updating || value == null || !SetProperty(ref _selected, value)) return;
            _settings.DmxUsbDeviceId = value.Id;
            _settings.DmxUsbDeviceName = value.IsNone ? "" : value.Name;
            UpdateStatus();
        }
    }

    public DmxDeviceSettingsViewModel(AppSettings settings, Services.IDmxUsbDiscovery discovery)
    {
        // Seeds the list with the blank entry and any saved device before the first scan.
        _settings = settings; _discovery = discovery; UpdateDevices([]);
    }
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Only one scan runs at a time; calls made while busy return at once.
        if (IsBusy || cancellationToken.IsCancellationRequested) return;
        IsBusy = true;
        try { var found = await _discovery.ScanAsync(cancellationToken); if (!cancellationToken.IsCancellationRequested) UpdateDevices(found); }
        catch (OperationCanceledException) { }
        catch (System.Exception) { if (!cancellationToken.IsCancellationRequested) { UpdateDevices([]); Status = DesktopText.Get("UI_USB_detection_unavailable_Try_refreshing_f47ba940"); } }
        finally { IsBusy = false; }
    }

    private void UpdateDevices(IReadOnlyList<Services.DmxUsbDevice> found)
    {
        // A blank first entry, used as the fallback selection below.
        var list = new List<Services.DmxUsbDevice> { new("", "", "", "", false) };
        list.AddRange(found);
        // A saved device that the scan did not find is still listed, built with false and named by
        // its stored name or a localized placeholder, so the choice survives a disconnect.
        if (!string.IsNullOrEmpty(_settings.DmxUsbDeviceId) && !found.Any(d => string.Equals(d.Id, _settings.DmxUsbDeviceId, StringComparison.OrdinalIgnoreCase)))
            list.Add(new(_settings.DmxUsbDeviceId, string.IsNullOrEmpty(_settings.DmxUsbDeviceName) ? DesktopText.Get("UI_Saved_USB_device_fe73601f") : _settings.DmxUsbDeviceName, "", "", false));
        _updating = true;
        try
        {
            // Rebuilds only when contents differ under the element type's equality, which avoids
            // needless resets of the bound list.
            if (!Devices.SequenceEqual(list)) { Devices.Clear(); foreach (var device in list) Devices.Add(device); }
            // Assigns the field directly so the settings id is not rewritten; the ids are matched
            // without regard to case.
            _selected = Devices.FirstOrDefault(d => string.Equals(d.Id, _settings.DmxUsbDeviceId, StringComparison.OrdinalIgnoreCase)) ?? Devices[0];
            OnPropertyChanged(nameof(SelectedDevice));
            // Keeps the stored name current when a present device reports a different name.
            if (_selected.IsPresent && _settings.DmxUsbDeviceName != _selected.Name) _settings.DmxUsbDeviceName = _selected.Name;
        }
        finally { _updating = false; }
        UpdateStatus();
    }
    private void UpdateStatus()
    {
        var selected = SelectedDevice;
        // Present selected device: shows its port. Absent selected device: disconnected. Otherwise
        // the text says whether any present devices exist.
        Status = selected is { IsNone: false } ? selected.IsPresent ? DesktopText.Format("UI_Detected_on_0_e4c7141c", selected.Port) : DesktopText.Get("UI_Selected_device_disconnected_0fe1045c")
            : Devices.Any(d => d.IsPresent) ? DesktopText.Get("UI_USB_serial_devices_detected_No_a091356a") : DesktopText.Get("UI_No_USB_serial_devices_detected_74342613");
    }
}

public static class DmxDualPrism20Profile
{
    /// <summary>
    /// A fixed id, so every call produces a profile with the same identity.
    /// </summary>
    public static readonly Guid ProfileId = Guid.Parse("39425c8b-06d2-44ed-a4fd-bde7d034709a");
    public static DmxProfileDraft Create()
    {
        var profile = new DmxProfileDraft { Id = ProfileId, Name = DesktopText.Get("Prism20_Name") };
        var mode = new DmxModeDraft { Name = "20 CH" };
        // Offsets are 1-based and taken from the current count, so the order of Add calls sets the
        // channel numbers: Pan 1, Tilt 2 and so on up to Reset 20.
        void Add(string name, string function, string notes)
            => mode.Channels.Add(new() { Offset = mode.Channels.Count + 1, Name = name, Function = function, Notes = notes, DefaultValue = 0 });
        Add("Pan", "Pan", "0–255: 0–540°");
        Add("Tilt", "Tilt", "0–255: 0–270°");
        Add("Pan fine", "Pan fine", "0–255: 0–2°");
        Add("Tilt fine", "Tilt fine", "0–255: 0–1°");
        Add(DesktopText.Get("Prism20_PTSpeed"), "Speed", DesktopText.Get("Prism20_FastSlow"));
        Add(DesktopText.Get("Prism20_SevenColors"), "Custom", DesktopText.Get("Prism20_SevenNote"));
        Add(DesktopText.Get("Beam_Strobe"), "Shutter", DesktopText.Get("Prism20_StrobeNote"));
        // Channels[6] is offset 7, the strobe channel. Its rules name offset 7 itself as the
        // condition channel and resolve to Strobe in three value bands.
        foreach (var range in new[] { (4, 103), (108, 207), (213, 251) })
            mode.Channels[6].Rules.Add(new() { ConditionChannel = 7, ValueMin = range.Item1, ValueMax = range.Item2, Function = "Strobe" });
        Add(DesktopText.Get("Beam_Dimmer"), "Dimmer", "0–255: 0–100%");
        // Each blend i mixes colour i with colour i+1, where colour 0 is white, and whites[i] is
        // pure colour i+1. There are 14 blends and 13 whites, so the last blend (123–127) has no
        // pure colour after it.
        var whites = new[] { "9–12", "18–21", "27–31", "36–40", "45–49", "54–58", "64–67", "73–76", "82–85", "91–95", "100–104", "109–113", "118–122" };
        var blends = new[] { "4–8", "13–17", "22–26", "32–35", "41–44", "50–53", "59–63", "68–72", "77–81", "86–90", "96–99", "105–108", "114–117", "123–127" };
        var color = new List<string> { "0–3: " + DesktopText.Get("Beam_White") };
        for (var i = 0; i < blends.Length; i++)
        {
            color.Add(blends[i] + ": " + (i == 0 ? DesktopText.Get("Beam_White") : DesktopText.Format("Prism20_ColorN", i)) + " + " + DesktopText.Format("Prism20_ColorN", i + 1));
            if (i < whites.Length) color.Add(whites[i] + ": " + DesktopText.Format("Prism20_ColorN", i + 1));
        }
        color.Add(DesktopText.Get("Prism20_ColorRotation"));
        Add(DesktopText.Get("Prism20_ColorWheel"), "Color wheel", string.Join("; ", color));
        var gobo = new List<string> { "0–3: " + DesktopText.Get("Beam_White") };
        // Gobo i covers 4i to 4i+3, except gobo 14, which runs 56–71 instead of 56–59.
        for (var i = 1; i <= 14; i++) gobo.Add($"{4 * i}–{(i == 14 ? 71 : 4 * i + 3)}: Gobo {i}");
        gobo.Add(DesktopText.Get("Prism20_GoboRotation"));
        var goboShake = new[] { "160–166", "167–172", "173–179", "180–185", "186–191", "192–198", "199–204", "205–211", "212–217", "218–223", "224–230", "231–236", "237–243", "244–249", "250–255" };
        // The first shake band uses white; later bands use gobos 1 to 14.
        for (var i = 0; i < goboShake.Length; i++) gobo.Add(goboShake[i] + ": " + DesktopText.Format("Prism20_Shake", i == 0 ? DesktopText.Get("Beam_White") : "Gobo " + i));
        Add("Gobo", "Gobo", string.Join("; ", gobo));
        Add(DesktopText.Get("Prism20_Prism"), "Prism", DesktopText.Get("Prism20_PrismNote"));
        Add(DesktopText.Get("Prism20_PrismRotation"), "Prism rotation", DesktopText.Get("Prism20_PrismRotationNote"));
        Add(DesktopText.Get("Prism20_Focus"), "Focus", DesktopText.Get("Prism20_FocusNote"));
        Add("Frost", "Custom", DesktopText.Get("Prism20_FrostNote"));
        foreach (var effect in new[] { "Dimmer", "Effect", "Speed", "Direction", "Color" })
            Add(DesktopText.Get("Prism20_Effect" + effect), "Custom", DesktopText.Get("Prism20_Unspecified"));
        Add(DesktopText.Get("Prism20_Reset"), "Custom", DesktopText.Get("Prism20_ResetNote"));
        profile.Modes.Add(mode);
        return profile;
    }
}

public sealed class DmxTimelineValue : ObservableObject
{
    public string Name { get; set; } = "";
    public string Function { get; set; } = "";
    public DmxChannelDraft? GroupChannelDefinition { get; set; }
    public int Offset { get; set; }
    /// <summary>
    /// The first rule whose own range holds this value and whose condition channel, found by Offset
    /// among the given values, is within its condition range. Rule order settles overlaps.
    /// </summary>
    private DmxFunctionRule? ActiveRule(IEnumerable<DmxTimelineValue> values) => Rules.FirstOrDefault(r => Value >= r.ValueMin && Value <= r.ValueMax &&
        values.Any(v => v.Offset == r.ConditionChannel && v.Value >= r.ConditionMin && v.Value <= r.ConditionMax));
    public string ResolveFunction(IEnumerable<DmxTimelineValue> values) => ActiveRule(values)?.Function ?? Function;
    public int StrobeIntensity(IEnumerable<DmxTimelineValue> values)
    {
        var rule = ActiveRule(values);
        // With no active rule, only a channel whose own function is Strobe yields its raw value.
        if (rule == null) return Function == "Strobe" ? Value : 0;
        if (rule.Function != "Strobe") return 0;
        // Scales into 1–255 across the rule range. Rule 4–103 with value 53 gives 1 + 49*254/99 =
        // 126 under integer division. A single-value range gives 255.
        return rule.ValueMax == rule.ValueMin ? 255 : 1 + (Value - rule.ValueMin) * 254 / (rule.ValueMax - rule.ValueMin);
    }
    /// <summary>
    /// Rules, presets and CanInherit are excluded from JSON serialization.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public List<DmxFunctionRule> Rules { get; set; } = [];
    [System.Text.Json.Serialization.JsonIgnore] public List<DmxColorPreset> ColorPresets { get; set; } = [];
    [System.Text.Json.Serialization.JsonIgnore] public bool CanInherit { get; set; }
    /// <summary>
    /// When CanInherit is set, a real change to the value marks an override; assigning an equal
    /// value does not.
    /// </summary>
    public int Value { get => _value; set { if (SetProperty(ref _value, value) && CanInherit) IsOverride = true; } }
    public bool IsOverride { get => _isOverride; set => SetProperty(ref _isOverride, value); }
    private int _value;
    /// <summary>
    /// Starts true, so a value counts as an override until this is cleared.
    /// </summary>
    private bool _isOverride = true;
}
