namespace SoundBoard.App.Services;

using SoundBoard.App.ViewModels;

/// <summary>Completed live-validated slider calibration recorded for a visible strobe range.</summary>
public sealed record DmxStrobeCalibration(int Off = 0, int Minimum = 1, int Maximum = 255)
{
    /// <summary>
    /// Off 0 with range 1..255 makes Map the identity for every normalized value.
    /// </summary>
    public static DmxStrobeCalibration Default { get; } = new();

    /// <summary>Calibration is meaningful only when the DMX Off value is outside the strobe range.</summary>
    public bool IsValid => Off is >= 0 and <= 255 && Minimum is >= 0 and <= 255 && Maximum is >= 0 and <= 255
        && (Off < Math.Min(Minimum, Maximum) || Off > Math.Max(Minimum, Maximum));
    /// <summary>Normalized zero is Off; positive commands map linearly over the measured strobe range.</summary>
    public int Map(int normalized) => normalized <= 0 ? Off
        : (int)Math.Round(Minimum + (Maximum - Minimum) * (Math.Clamp(normalized, 1, 255) - 1) / 254d, MidpointRounding.AwayFromZero);
    /// <summary>Converts an observed DMX slider value back to packet strobe units.</summary>
    public int Normalize(int dmx) => dmx == Off ? 0 : Minimum == Maximum ? 255
        : Math.Clamp(1 + (int)Math.Round((dmx - Minimum) * 254d / (Maximum - Minimum)), 1, 255);
    /// <summary>Reports a channel whose Off value can exist independently of its shared strobe command.</summary>
    public static bool Supports(DmxChannelDraft channel)
        => channel.Rules.All(r => r.ConditionChannel == channel.Offset)
        && (channel.Function == "Strobe" || (channel.StrobeCalibration is not null
            && channel.Rules.Any(r => r.Function == "Strobe")));
    /// <summary>Applies active profile slider calibrations to a shared timeline implementation.</summary>
    public static void ApplyProfiles(IEnumerable<DmxTimelineTrack> tracks, IEnumerable<DmxProfileDraft> profiles)
    {
        // Materialized once so each track rescans the same profiles instead of re-enumerating the
        // source.
        var activeProfiles = profiles.ToArray();
        foreach (var track in tracks.Where(t => !t.IsGroup))
        {
            // A profile mode matches only when its name and every channel's offset and function
            // line up pairwise with the track's mode.
            var modes = activeProfiles.Where(p => string.Equals(p.Name, track.ProfileName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.Modes)
                .Where(m => m.Name == track.Mode.Name && m.Channels.Count == track.Mode.Channels.Count
                    && m.Channels.Zip(track.Mode.Channels).All(pair => pair.First.Offset == pair.Second.Offset
                        && pair.First.Function == pair.Second.Function)).ToArray();
            // Zero or several matching modes leave the track's existing calibrations untouched
            // rather than guessing.
            if (modes.Length != 1) continue;
            // Single cannot fail here because matched modes have identical offsets; a null
            // calibration from the profile overwrites the current one.
            foreach (var channel in track.Mode.Channels)
                channel.StrobeCalibration = modes[0].Channels.Single(c => c.Offset == channel.Offset).StrobeCalibration;
        }
    }
}
