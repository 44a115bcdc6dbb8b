/*
 * Holds one DMX channel's value inside a timeline segment. Besides the value it keeps the function
 * rules, colour presets and strobe calibration used to interpret it, which are not serialized.
 * ResolveFunction and StrobeIntensity take the segment's sibling values, because a rule applies
 * only when another channel, found by its offset, falls in the rule's condition range.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Services;

namespace SoundBoard.App.ViewModels;

public sealed class DmxTimelineValue : ObservableObject
{
    private int _value;
    public string Name { get; set; } = "";
    public string Function { get; set; } = "";
    public DmxChannelDraft? GroupChannelDefinition { get; set; }
    public int Offset { get; set; }
    [JsonIgnore] public List<DmxFunctionRule> Rules { get; set; } = [];
    [JsonIgnore] public List<DmxColorPreset> ColorPresets { get; set; } = [];
    [JsonIgnore] public DmxStrobeCalibration? StrobeCalibration { get; set; }
    /// <summary>
    /// Returns the first rule whose value range holds Value and whose condition channel currently
    /// sits inside the condition range.
    /// </summary>
    private DmxFunctionRule? ActiveRule(IEnumerable<DmxTimelineValue> values) =>
        Rules.FirstOrDefault(r => Value >= r.ValueMin && Value <= r.ValueMax &&
            values.Any(v => v.Offset == r.ConditionChannel && v.Value >= r.ConditionMin && v.Value <= r.ConditionMax));
    public string ResolveFunction(IEnumerable<DmxTimelineValue> values) => ActiveRule(values)?.Function ?? Function;
    public int StrobeIntensity(IEnumerable<DmxTimelineValue> values)
    {
        if (StrobeCalibration != null) return StrobeCalibration.Normalize(Value);
        var rule = ActiveRule(values);
        if (rule == null) return Function == "Strobe" ? Value : 0;
        // Maps the rule's value range linearly onto 1–255. For example, a rule for 4–103 at Value
        // 53 gives 1 + 49·254/99 = 126 with integer division, and a single-value range gives 255.
        return rule.Function != "Strobe" ? 0 : (rule.ValueMax == rule.ValueMin ? 255 : 1 + (Value - rule.ValueMin) * 254 / (rule.ValueMax - rule.ValueMin));
    }
    public int Value
    {
        get => _value;
        // Changing the value also marks an inheritable channel as an override.
        set { if (SetProperty(ref _value, value)) { OnPropertyChanged(nameof(EditorValue)); if (CanInherit) IsOverride = true; } }
    }
    [JsonIgnore] public bool IsGroupStrobe { get; set; }
    [JsonIgnore] public double EditorMaximum => IsGroupStrobe ? 100 : 255;
    [JsonIgnore] public string EditorName => Name + (IsGroupStrobe ? " (%)" : "");
    [JsonIgnore]
    public double EditorValue
    {
        get => IsGroupStrobe ? Value * 100.0 / 255.0 : Value;
        set => Value = (int)Math.Round(Math.Clamp(value, 0, EditorMaximum) * (IsGroupStrobe ? 2.55 : 1));
    }
    /// <summary>
    /// Starts true, so a new value counts as an override until set otherwise.
    /// </summary>
    private bool _isOverride = true;
    public bool IsOverride { get => _isOverride; set => SetProperty(ref _isOverride, value); }
    [JsonIgnore] public bool CanInherit { get; set; }
}
