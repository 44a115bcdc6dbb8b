/*
 * Recognizes a mode that equals a built-in profile's first mode with its prism channels marked
 * Custom, restores the built-in function names, and reports whether it changed anything.
 */
using System.Text.Json;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

public static class DmxEffectProfileUpgrade {
    public static bool Upgrade(DmxModeDraft mode) {
        var builtins = new[] { DmxProfilesPreview.CreateMovingHead18().Modes[0], DmxDualPrism20Profile.Create().Modes[0] };
        foreach (var builtin in builtins) {
            var legacy = builtin.Copy();
            foreach (var channel in legacy.Channels.Where(c => c.Function is "Prism" or "Prism rotation")) channel.Function = "Custom";
            // JSON equality needs every serialized property to match, which also makes the channel
            // counts equal for the loop below.
            if (JsonSerializer.Serialize(mode) != JsonSerializer.Serialize(legacy)) continue;
            for (var i = 0; i < mode.Channels.Count; i++) mode.Channels[i].Function = builtin.Channels[i].Function;
            return true;
        }
        return false;
    }
}
