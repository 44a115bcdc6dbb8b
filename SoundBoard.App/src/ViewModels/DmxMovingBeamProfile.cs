/*
 * Builds two built-in fixture profiles in code, each with a fixed Id and one mode per listed
 * channel count. A local add helper numbers each channel from the current channel count, so the
 * order of the add calls alone sets every DMX offset. The hard-coded rule channels and indexes
 * rely on that order.
 */
namespace SoundBoard.App.ViewModels;
using SoundBoard.App.Services;

public static class DmxMovingBeamProfile {
    public static DmxProfileDraft Create() {
        var profile = new DmxProfileDraft {
            Id = Guid.Parse("e2e71cac-04d1-459d-b5bc-093e736c7a63"),
            Name = "10 LED 40W Moving Beam Light" };
        // Mode sizes add up from the branches below. For example, 13 is the tilt pair, dimmer and
        // strobe, four program channels, four colours and one unused channel.
        foreach (int channels in new[] { 6, 13, 44, 52 }) {
            var mode = new DmxModeDraft { Name = $"{channels} CH" };
            // Offsets start at 1 with no gaps. The args fill placeholders in the localised name,
            // such as the LED number.
            void add(string key, string function, string note = "Beam_Range", params object[] args) {
                mode.Channels.Add(new DmxChannelDraft { Offset = mode.Channels.Count + 1,
                    Name = DesktopText.Format(key, args), Function = function, Notes = DesktopText.Get(note) });
            }
            add("Beam_Motor", "Tilt", "Beam_MotorNote");
            add("Beam_Fine", "Tilt fine", "Beam_FineNote");
            if (channels != 6) {
                add("Beam_Dimmer", "Dimmer");
                add("Beam_Strobe", "Custom", "Beam_StrobeNote");
                // Index 3 is the strobe channel just added at offset 4, so its rule names its own
                // channel, which keeps CanCalibrateStrobe true despite its Custom function.
                mode.Channels[3].Rules.Add(new DmxFunctionRule { ConditionChannel = 4,
                    ValueMin = 1, ValueMax = 255, Function = "Strobe" });
            }
            if (channels is 13 or 52) {
                add("Beam_Direction", "Custom", "Beam_DirectionNote");
                add("Beam_Foreground", "Custom", "Beam_UnknownRange");
                add("Beam_Program", "Program", "Beam_ProgramNote");
                add("Beam_Speed", "Speed", "Beam_SpeedNote");
            }
            string[] colours = ["Red", "Green", "Blue", "White"];
            if (channels is 6 or 13 or 52) foreach (string colour in colours)
                add($"Beam_{colour}", colour, "Beam_Range");
            if (channels == 13) add("Beam_Unused", "Unassigned", "Beam_UnusedNote");
            // In 52-channel mode the ten LED groups of four start at offset 13, so offsets 27 to
            // 34 (LED 4 blue through LED 6 green) get the Beam_Inferred note. The offset is read
            // before add, so it matches the offset the new channel receives.
            if (channels is 44 or 52) for (int led = 1; led <= 10; led++) foreach (string colour in colours) {
                int offset = mode.Channels.Count + 1;
                add($"Beam_Led{colour}", colour, channels == 52 && offset is >= 27 and <= 34 ? "Beam_Inferred" : "Beam_Range", led);
            }
            profile.Modes.Add(mode);
        }
        return profile;
    }
}

public static class DmxPerimetraleProfile {
    public static readonly Guid ProfileId = Guid.Parse("da377bc6-b827-42cf-9000-abd789440bcb");
    public static DmxProfileDraft Create() {
        var profile = new DmxProfileDraft { Id = ProfileId, Name = "Perimetrale ZQ01528" };
        // The 10 CH mode adds a leading Total Dimmer, which shifts each colour up by one: Red is
        // offset 1 in 6 CH and offset 2 in 10 CH.
        foreach (int channels in new[] { 6, 10 }) {
            var mode = new DmxModeDraft { Name = $"{channels} CH" };
            void add(string name, string function, string notes = "1–255: dimming. Value 0 not described in the manual.") =>
                mode.Channels.Add(new DmxChannelDraft { Offset = mode.Channels.Count + 1, Name = name,
                    Function = function, Notes = notes, DefaultValue = 0 });
            if (channels == 10) add("Total Dimmer", "Dimmer");
            foreach (string colour in new[] { "Red", "Green", "Blue", "White" }) add(colour, colour);
            add("Yellow", "Amber");
            add("Purple", "Custom", "1–255: Purple Dimmer. The manual does not identify this channel as UV. Value 0 not described.");
            if (channels == 10) {
                add("Strobe", "Custom", "1–255: strobe. Value 0 and speed direction not described in the manual.");
                // Strobe is offset 8 in this mode, so the rule names the channel itself.
                mode.Channels.Last().Rules.Add(new DmxFunctionRule { ConditionChannel = 8,
                    ValueMin = 1, ValueMax = 255, Function = "Strobe" });
                add("Program", "Program", "0–8: Shut light; 9–50: static color mixing (32 types); 51–100: Jump Mode; 101–150: Mutagenesis Mode; 151–200: Gradient Mode; 201–220: Sound Mode 1; 221–240: Sound Mode 2; 241–255: Sound Mode 3.");
                add("Speed & Color Selection", "Custom", "1–255: speed and color selection in combination with CH9. Exact color values and speed direction not supplied.");
                // Ties the Speed function to channel 9, the Program channel, over 51–200. Because
                // 9 differs from this channel's offset 10, CanCalibrateStrobe stays false here.
                mode.Channels.Last().Rules.Add(new DmxFunctionRule { ConditionChannel = 9, ConditionMin = 51,
                    ConditionMax = 200, ValueMin = 1, ValueMax = 255, Function = "Speed" });
            }
            profile.Modes.Add(mode);
        }
        return profile;
    }
}
