/*
 * Builds a catalogue profile with four modes of 3, 6, 8 and 12 channels from shared helpers, so
 * only the channel order and selection differ. Its Id is the constant below, the same on every
 * call.
 */
using System;
using System.Linq;
using SoundBoard.App.Services;

namespace SoundBoard.App.ViewModels;

public static class DmxSplashPwrProfile
{
    public static readonly Guid ProfileId = Guid.Parse("70abbf46-0443-4a7c-8463-89d84384e290");

    public static DmxProfileDraft Create()
    {
        var profile = new DmxProfileDraft { Id = ProfileId, Manufacturer = "UKING", Name = "UKING SplashPWR 1 RGBWA UV WIRELESS" };
        var temperatures = new[] { 2000, 2200, 2400, 2600, 2800, 3200, 3600, 4000, 4400, 4800, 5200, 5600, 6000, 6400, 6800, 7200, 7600, 8000, 8400, 8800, 9200, 9600, 10000 };
        // Each temperature takes a band of ten values from 10 up: the first is 10–19 at 2000 K,
        // and the 23rd runs 230–255 at 10000 K.
        var temperatureNotes = DesktopText.Get("Splash_NoTemperature") + "; " +
          string.Join("; ", temperatures.Select((kelvin, i) => $"{(i + 1) * 10}–{(i == temperatures.Length - 1 ? 255 : (i + 2) * 10 - 1)}: {kelvin} K"));
        foreach (var count in new[] { 3, 6, 8, 12 })
        {
            var mode = new DmxModeDraft { Name = $"{count} CH" };
            void add(string name, string function, string notes = "0–255: 0–100%") => mode.Channels.Add(new() { Offset = mode.Channels.Count + 1, Name = name, Function = function, Notes = notes, DefaultValue = 0 });
            // The strobe rule is conditioned on the strobe channel's own offset and marks values 5
            // to 255.
            void Strobe() { add("Strobe", "Custom", DesktopText.Get("Splash_Strobe")); var ch = mode.Channels.Last(); ch.Rules.Add(new() { ConditionChannel = ch.Offset, ValueMin = 5, ValueMax = 255, Function = "Strobe" }); }
            // 3 gives dimmer, temperature, tint; 6 the six colours; 8 dimmer, strobe, colours; 12
            // dimmer, colours, strobe, temperature, tint, effects, speed.
            if (count != 6) add(DesktopText.Get("UI_Master_dimmer_53624901"), "Dimmer");
            if (count == 8) Strobe();
            if (count != 3) foreach (var color in new[] { "Red", "Green", "Blue", "White", "Amber", "UV" }) add(color, color);
            if (count == 12) Strobe();
            if (count is 3 or 12) { add(DesktopText.Get("Splash_Temperature"), "Custom", temperatureNotes); add(DesktopText.Get("Splash_Tint"), "Custom", DesktopText.Get("Splash_TintNotes")); }
            if (count == 12) { add(DesktopText.Get("UI_Function_choice_cd1a66fa"), "Program", DesktopText.Get("Splash_Effects")); add(DesktopText.Get("UI_Function_speed_5b39c595"), "Speed", DesktopText.Get("Splash_Speed")); }
            profile.Modes.Add(mode);
        }
        return profile;
    }
}
