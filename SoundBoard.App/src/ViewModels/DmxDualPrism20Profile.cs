/*
 * Builds the fixed 20-channel profile draft for one moving-head fixture, with one mode whose
 * channels carry names, functions and note text for the editor. Channel notes are made from
 * localized text plus hard-coded DMX value ranges. The colour wheel and gobo notes are built in
 * loops that join ranges and labels with semicolons. ProfileId is a constant, so every Create call
 * returns a draft with the same Id.
 */
using SoundBoard.App.Services;

namespace SoundBoard.App.ViewModels;

public static class DmxDualPrism20Profile
{
    public static readonly Guid ProfileId = Guid.Parse("39425c8b-06d2-44ed-a4fd-bde7d034709a");
    public static DmxProfileDraft Create()
    {
        var draft = new DmxProfileDraft { Id = ProfileId, Name = DesktopText.Get("Prism20_Name") };
        var mode = new DmxModeDraft { Name = "20 CH" };
        // Offsets come from the current channel count, so the order of the Add calls decides each
        // channel's offset, from 1 for Pan to 20 for the reset channel.
        static void Add(DmxModeDraft mode, string name, string function, string notes) =>
            mode.Channels.Add(new() { Offset = mode.Channels.Count + 1, Name = name, Function = function, Notes = notes });
        Add(mode, "Pan", "Pan", "0–255: 0–540°");
        Add(mode, "Tilt", "Tilt", "0–255: 0–270°");
        Add(mode, "Pan fine", "Pan fine", "0–255: 0–2°");
        Add(mode, "Tilt fine", "Tilt fine", "0–255: 0–1°");
        Add(mode, DesktopText.Get("Prism20_PTSpeed"), "Speed", DesktopText.Get("Prism20_FastSlow"));
        Add(mode, DesktopText.Get("Prism20_SevenColors"), "Custom", DesktopText.Get("Prism20_SevenNote"));
        Add(mode, DesktopText.Get("Beam_Strobe"), "Shutter", DesktopText.Get("Prism20_StrobeNote"));
        // Must follow the strobe Add, since Channels[6] is that channel at offset 7. Each rule
        // conditions on offset 7, which is the channel itself, and tags three value bands as
        // Strobe.
        foreach (var (min, max) in new[] { (4, 103), (108, 207), (213, 251) })
            mode.Channels[6].Rules.Add(new() { ConditionChannel = 7, ValueMin = min, ValueMax = max, Function = "Strobe" });
        Add(mode, DesktopText.Get("Beam_Dimmer"), "Dimmer", "0–255: 0–100%");
        // These 13 ranges are each labelled with a single colour. The 14 ranges in colorRanges are
        // each labelled with a pair of colours.
        var dimmerRanges = new[] { "9–12", "18–21", "27–31", "36–40", "45–49", "54–58", "64–67", "73–76", "82–85",
            "91–95", "100–104", "109–113", "118–122" };
        var colorRanges = new[] { "4–8", "13–17", "22–26", "32–35", "41–44", "50–53", "59–63", "68–72", "77–81",
            "86–90", "96–99", "105–108", "114–117", "123–127" };
        var wheelColors = new List<string> { "0–3: " + DesktopText.Get("Beam_White") };
        // Interleaves the two lists. For example, i = 0 adds "4–8" as White plus colour 1, then
        // "9–12" as colour 1, and i = 13 adds only the "123–127" pair, because dimmerRanges has no
        // index 13.
        for (int i = 0; i < colorRanges.Length; i++)
        {
            wheelColors.Add(colorRanges[i] + ": " + (i == 0 ? DesktopText.Get("Beam_White") :
                DesktopText.Format("Prism20_ColorN", i)) + " + " + DesktopText.Format("Prism20_ColorN", i + 1));
            if (i < dimmerRanges.Length)
                wheelColors.Add(dimmerRanges[i] + ": " + DesktopText.Format("Prism20_ColorN", i + 1));
        }
        wheelColors.Add(DesktopText.Get("Prism20_ColorRotation"));
        Add(mode, DesktopText.Get("Prism20_ColorWheel"), "Color wheel", string.Join("; ", wheelColors));
        var gobos = new List<string> { "0–3: " + DesktopText.Get("Beam_White") };
        for (int i = 1; i <= 14; i++)
        {
            // Each gobo spans four values starting at 4·i. For example, gobo 13 is 52–55, while
            // gobo 14 is widened to 56–71.
            gobos.Add($"{4 * i}–{(i == 14 ? 71 : 4 * i + 3)}: Gobo {i}");
        }
        gobos.Add(DesktopText.Get("Prism20_GoboRotation"));
        var shakes = new[] { "160–166", "167–172", "173–179", "180–185", "186–191", "192–198", "199–204", "205–211",
            "212–217", "218–223", "224–230", "231–236", "237–243", "244–249", "250–255" };
        // The first of the 15 shake bands is labelled white, and the rest are labelled Gobo 1 to
        // 14.
        for (int i = 0; i < shakes.Length; i++)
        {
            gobos.Add(shakes[i] + ": " + DesktopText.Format("Prism20_Shake",
                i == 0 ? DesktopText.Get("Beam_White") : "Gobo " + i));
        }
        Add(mode, "Gobo", "Gobo", string.Join("; ", gobos));
        Add(mode, DesktopText.Get("Prism20_Prism"), "Prism", DesktopText.Get("Prism20_PrismNote"));
        Add(mode, DesktopText.Get("Prism20_PrismRotation"), "Prism rotation", DesktopText.Get("Prism20_PrismRotationNote"));
        Add(mode, DesktopText.Get("Prism20_Focus"), "Focus", DesktopText.Get("Prism20_FocusNote"));
        Add(mode, "Frost", "Custom", DesktopText.Get("Prism20_FrostNote"));
        // Adds five generic channels, offsets 15 to 19, whose text keys are formed by appending
        // each effect word.
        foreach (var effect in new[] { "Dimmer", "Effect", "Speed", "Direction", "Color" })
            Add(mode, DesktopText.Get("Prism20_Effect" + effect), "Custom", DesktopText.Get("Prism20_Unspecified"));
        Add(mode, DesktopText.Get("Prism20_Reset"), "Custom", DesktopText.Get("Prism20_ResetNote"));
        draft.Modes.Add(mode);
        return draft;
    }
}
