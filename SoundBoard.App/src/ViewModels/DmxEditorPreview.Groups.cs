using SoundBoard.App.Services;

namespace SoundBoard.App.ViewModels;

public sealed partial class DmxEditorPreview
{
    /// <summary>
    /// The group functions that reach at least one member fixture, as DmxGroupEvaluation.Evaluate
    /// applies them: mappable channels by function, strobe-capable channels by Strobe, a rule-free
    /// colour wheel with presets by its colours, and the colours of a fixture without a dimmer by
    /// Dimmer.
    /// </summary>
    private HashSet<string> SupportedGroupFunctions(DmxTimelineTrack group)
    {
        var supported = new HashSet<string>();
        foreach (var member in Tracks.Where(t => t.GroupId == group.Id))
        foreach (var channel in member.Mode.Channels)
        {
            if (DmxStrobeCalibration.Supports(channel)) supported.Add("Strobe");
            if (DmxGroupEvaluation.CanMap(channel)) supported.Add(channel.Function);
            if (channel.Rules.Count == 0 && channel.Function == "Color wheel" && channel.ColorPresets.Count > 0) supported.UnionWith(["Red", "Green", "Blue", "White"]);
            if (channel.Function is "Red" or "Green" or "Blue" or "White" or "Amber" or "UV" && !member.Mode.Channels.Any(c => c.Function == "Dimmer")) supported.Add("Dimmer");
        }
        return supported;
    }
}
