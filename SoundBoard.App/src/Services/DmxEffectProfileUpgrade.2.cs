/*
 * Detects a mode that exactly equals the first mode of either of two factory profiles after its
 * prism channels were turned into "Custom", and restores those channels' factory functions.
 * Because matching compares whole-mode JSON, any other edit blocks the upgrade; true means a mode
 * was restored.
 */
using System.Text.Json;
using SoundBoard.App.ViewModels;
namespace SoundBoard.App.Services;
/// <summary>Updates complete factory fixtures only; every custom channel is untouched.</summary>
public static class DmxEffectProfileUpgrade
{
    public static bool Upgrade(DmxModeDraft mode)
    {
        foreach(var original in new[]{DmxProfilesPreview.CreateMovingHead18().Modes[0],DmxDualPrism20Profile.Create().Modes[0]})
        {
            var obsolete=original.Copy();
            foreach(var channel in obsolete.Channels.Where(c=>c.Function is "Prism" or "Prism rotation"))channel.Function="Custom";
            if(JsonSerializer.Serialize(mode)==JsonSerializer.Serialize(obsolete))
            {
                // The JSON match guarantees the same channel count, so indexing original is in
                // range.
                for(int i=0;i<mode.Channels.Count;i++)mode.Channels[i].Function=original.Channels[i].Function;
                return true;
            }
        }
        return false;
    }
}
