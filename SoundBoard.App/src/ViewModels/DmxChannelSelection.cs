/*
 * Merges DmxTimelineValue objects from several timeline segments into one editable row per channel
 * key, so that one edit writes the same value to every matching channel. Create groups the values
 * and picks each row's targets. The Value and EditorValue setters push the new value to all
 * targets and mark them as overrides. Any property change on a target raises change notifications
 * for this row's Value, EditorValue, DisplayValue and IsOverride, so the row stays in step with
 * edits made elsewhere. Dispose unhooks those handlers.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoundBoard.App.ViewModels;

public sealed class DmxChannelSelection : ObservableObject, IDisposable
{
    private readonly DmxTimelineValue[] _targets;
    public string Name { get; }
    public string Function { get; }
    public bool IsEnabled { get; }
    /// <summary>
    /// False for an empty target set, so a row with no targets edits raw 0–255 values.
    /// </summary>
    public bool IsGroupStrobe => _targets.Length > 0 && _targets.All(v => v.IsGroupStrobe);
    public string EditorName => Name + (IsGroupStrobe ? " (%)" : "");
    public double EditorMaximum => IsGroupStrobe ? 100 : 255;
    public string EditorHint => SoundBoard.App.Services.DesktopText.Get(IsGroupStrobe ? "DMX_StrobePercentInvalid" : "UI_DMX_value_0_255_0b953c13");
    /// <summary>
    /// Percent mode scales by 2.55 and rounds. For example, entering 50 gives Math.Round(127.5) =
    /// 128, and reading 128 back shows about 50.2.
    /// </summary>
    public double EditorValue { get => IsGroupStrobe ? Value * 100.0 / 255.0 : Value; set => Value = (int)Math.Round(Math.Clamp(value, 0, EditorMaximum) * (IsGroupStrobe ? 2.55 : 1)); }
    public bool CanInherit => _targets.Any(v => v.CanInherit);
    public bool? IsOverride
    {
        // Returns null when the targets disagree. It also returns null when there are no targets,
        // because the count is 0 and FirstOrDefault is null.
        get => _targets.Select(v => v.IsOverride).Distinct().Count() <= 1 ? _targets.FirstOrDefault()?.IsOverride : null;
        set { if (value == null || !IsEnabled) return; foreach (var v in _targets) v.IsOverride = value.Value; }
    }
    public string DisplayValue
    {
        get => _targets.Select(v => v.Value).Distinct().Count() <= 1 ? EditorValue.ToString("0.##") : SoundBoard.App.Services.DesktopText.Get("UI_Mixed_f340b6d6");
        set
        {
            if (value == DisplayValue) return;
            // Rejects text that does not parse, is out of range, or is fractional outside percent
            // mode by throwing ArgumentException. The early return above keeps an unchanged
            // display string, including the mixed text, from being parsed.
            if (!double.TryParse(value, out var parsed) || !double.IsFinite(parsed) || parsed < 0 || parsed > EditorMaximum || (!IsGroupStrobe && parsed != Math.Truncate(parsed))) throw new ArgumentException(SoundBoard.App.Services.DesktopText.Get(IsGroupStrobe ? "DMX_StrobePercentInvalid" : "UI_Enter_a_whole_number_from_d1fbada2"));
            EditorValue = parsed;
        }
    }
    public int Value
    {
        // Shows only the first target's value. DisplayValue is what reports a mix.
        get => _targets.FirstOrDefault()?.Value ?? 0;
        set
        {
            if (!IsEnabled) return;
            // Each written value is clamped to 0–255 and forces IsOverride on.
            foreach (var v in _targets) { v.Value = Math.Clamp(value, 0, 255); v.IsOverride = true; }
        }
    }

    public DmxChannelSelection(DmxTimelineValue example, DmxTimelineValue[] targets, bool enabled)
    {
        Name = example.Name; Function = example.Function; _targets = targets; IsEnabled = enabled;
        foreach (var v in targets) v.PropertyChanged += Changed;
    }
    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(Value)); OnPropertyChanged(nameof(EditorValue)); OnPropertyChanged(nameof(DisplayValue)); OnPropertyChanged(nameof(IsOverride));
    }
    /// <summary>
    /// Targets keep this object reachable through their events until Dispose runs.
    /// </summary>
    public void Dispose() { foreach (var v in _targets) v.PropertyChanged -= Changed; }

    /// <summary>
    /// The key is Function, IsGroupStrobe and the upper-cased name. The name is left out only for
    /// the listed colour and dimmer functions, and only when no segment has two values with that
    /// function. So single Red channels across segments share a row, while two Pan channels stay
    /// apart.
    /// </summary>
    public static List<DmxChannelSelection> Create(IReadOnlyList<DmxTimelineSegment> segments) =>
        segments.SelectMany(s => s.Values)
            .GroupBy(v => v.Function + "|" + v.IsGroupStrobe + "|" +
                (segments.Any(s => s.Values.Count(c => c.Function == v.Function) > 1) ||
                 v.Function is not ("Red" or "Green" or "White" or "Amber" or "Blue" or "UV" or "Dimmer") ?
                    v.Name.ToUpperInvariant() : ""))
            .Select(group =>
            {
                var targets = segments.Select(s => s.Values
                    .Where(v => v.Function + "|" + v.IsGroupStrobe + "|" +
                        (segments.Any(x => x.Values.Count(c => c.Function == v.Function) > 1) ||
                         v.Function is not ("Red" or "Green" or "White" or "Amber" or "Blue" or "UV" or "Dimmer") ?
                            v.Name.ToUpperInvariant() : "") == group.Key).ToArray()).ToArray();
                // A row is editable only when every segment supplies exactly one target. A segment
                // that supplies none or two disables it.
                return new DmxChannelSelection(group.First(), targets.SelectMany(v => v).ToArray(), targets.All(v => v.Length == 1));
            }).ToList();
}
