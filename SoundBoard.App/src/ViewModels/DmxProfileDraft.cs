/*
 * Change-notifying model of a DMX fixture profile: a profile holds modes, a mode holds channels in
 * offset order, and a channel holds rules and colour presets. The collections are getter-only and
 * are filled by System.Text.Json through Populate. Properties marked JsonIgnore are runtime-only
 * flags and are not saved. The Copy methods chain downward, building new modes, channels, presets
 * and rules.
 */
namespace SoundBoard.App.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Services;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

public sealed class DmxProfileDraft : ObservableObject {
    private Guid _id;
    [JsonIgnore] public bool IsShared { get => _isShared; set => SetProperty(ref _isShared, value); }
    private bool _canEdit = true, _canDelete = true;
    [JsonIgnore] public bool CanEdit { get => _canEdit; set => SetProperty(ref _canEdit, value); }
    [JsonIgnore] public bool CanDelete { get => _canDelete; set => SetProperty(ref _canDelete, value); }
    /// <summary>Stable unique identifier; existing or imported profiles that lack one are assigned a deterministic identity.</summary>
    public Guid Id { get => _id == Guid.Empty ? _id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes((Name ?? "").Trim().ToUpperInvariant())).AsSpan(0, 16)) : _id; set => _id = value; }
    /// <summary>
    /// This is false only until Id is first read, because the getter stores the derived value in
    /// _id.
    /// </summary>
    [JsonIgnore] public bool HasPersistentId => _id != Guid.Empty;
    private bool _isShared;
    private string _name = DesktopText.Get("UI_New_fixture_7393daea");
    private string _manufacturer = "";
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string Manufacturer { get => _manufacturer; set => SetProperty(ref _manufacturer, value); }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTimeOffset? LastModifiedUtc { get; set; }
    /// <summary>
    /// Populate makes the deserializer add into the existing collection, since the property has no
    /// setter.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public ObservableCollection<DmxModeDraft> Modes { get; } = [];
    public DmxProfileDraft Copy() {
        // Reading Id here derives and stores it on the source if it is unset. IsShared, CanEdit
        // and CanDelete are not copied and start at false, true and true.
        var profile = new DmxProfileDraft { Id = Id, Name = Name, Manufacturer = Manufacturer, LastModifiedUtc = LastModifiedUtc };
        foreach (var mode in Modes) profile.Modes.Add(mode.Copy());
        return profile;
    }
}
public sealed class DmxModeDraft : ObservableObject {
    private string _name = DesktopText.Get("UI_Standard_ef669154");
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public ObservableCollection<DmxChannelDraft> Channels { get; } = [];
    public DmxModeDraft Copy() {
        var mode = new DmxModeDraft { Name = Name };
        foreach (var channel in Channels) mode.Channels.Add(channel.Copy());
        return mode;
    }
}
public sealed class DmxChannelDraft : ObservableObject {
    private int _offset; private int _default;
    private string _name = DesktopText.Get("UI_Channel_ce4683e7");
    private string _function = "Unassigned";
    private string _notes = "";
    private List<DmxFunctionRule> _rules = [];
    public int Offset {
        get => _offset;
        // CanCalibrateStrobe depends on Offset, Function and Rules, so each of their setters also
        // raises its change notice. Adding to the Rules list in place raises none.
        set { if (SetProperty(ref _offset, value)) OnPropertyChanged(nameof(CanCalibrateStrobe)); }
    }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string Function { get => _function; set { if (SetProperty(ref _function, value)) OnPropertyChanged(nameof(CanCalibrateStrobe)); } }
    public int DefaultValue { get => _default; set => SetProperty(ref _default, value); }
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }
    public List<DmxColorPreset> ColorPresets { get; set; } = [];
    public List<DmxFunctionRule> Rules {
        get => _rules;
        set { if (SetProperty(ref _rules, value)) OnPropertyChanged(nameof(CanCalibrateStrobe)); }
    }
    /// <summary>
    /// Every rule must condition on this channel's own offset, which holds when there are no rules.
    /// Either Function or some rule must also be Strobe. For example, a Custom channel at offset 4
    /// with a Strobe rule on channel 4 qualifies.
    /// </summary>
    [JsonIgnore] public bool CanCalibrateStrobe => Rules.All(r => r.ConditionChannel == Offset) && (Function == "Strobe" || Rules.Any(r => r.Function == "Strobe"));
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DmxStrobeCalibration? StrobeCalibration { get; set; }
    /// <summary>
    /// Each preset is copied with a with-expression and each rule through its Copy. A null Rules
    /// list or a null rule stops the copy with InvalidDataException.
    /// </summary>
    public DmxChannelDraft Copy() => new() { Offset = Offset, Name = Name, Function = Function, DefaultValue = DefaultValue,
        Notes = Notes, StrobeCalibration = StrobeCalibration, ColorPresets = ColorPresets.Select(p => p with { }).ToList(),
        Rules = (Rules ?? throw new InvalidDataException(DesktopText.Get("UI_Invalid_channel_rules_f5cc7893"))).Select(r => (r ?? throw new InvalidDataException(DesktopText.Get("UI_Invalid_channel_rule_25c9e463"))).Copy()).ToList() };
}
public sealed record DmxColorPreset(string Name, int Value, string Color);
/// <summary>
/// The defaults are condition channel 1, condition range 0–255, value range 1–255 and function
/// Strobe. All members are ints or strings, so the MemberwiseClone is independent of its source.
/// </summary>
public sealed class DmxFunctionRule { public int ConditionChannel { get; set; } = 1; public int ConditionMin { get; set; } public int ConditionMax { get; set; } = 255; public int ValueMin { get; set; } = 1; public int ValueMax { get; set; } = 255; public string Function { get; set; } = "Strobe"; public DmxFunctionRule Copy() => (DmxFunctionRule)MemberwiseClone(); }
