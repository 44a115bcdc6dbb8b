using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.ViewModels;

/// <summary>
/// Creates a DMX profile for 10-LED 40W moving beam lights.
/// </summary>
public static class DmxMovingBeamProfile
{
    public static DmxProfileDraft Create()
    {
        DmxProfileDraft profile = new()
        {
            Id = Guid.Parse("e2e71cac-04d1-459d-b5bc-093e736c7a63"),
            Name = "10 LED 40W Moving Beam Light",
        };
        // Channel counts per mode: 6 = 2 motor + 4 colours. 13 = 4 + 4 program/direction + 4
        // colours + 1 unused. 44 = 4 + 40 LED channels. 52 = 4 + 4 + 4 colours + 40 LED channels.
        foreach (int channelCount in new[] { 6, 13, 44, 52 })
        {
            var mode = new DmxModeDraft { Name = $"{channelCount} CH" };
            Add("Beam_Motor", "Tilt", "Beam_MotorNote");
            Add("Beam_Fine", "Tilt fine", "Beam_FineNote");
            // The 6 CH mode has no dimmer or strobe, so it also gets no strobe rule.
            if (channelCount != 6)
            {
                Add("Beam_Dimmer", "Dimmer", "Beam_Range");
                Add("Beam_Strobe", "Custom", "Beam_StrobeNote");
                // Index 3 is the fourth channel added, Beam_Strobe at offset 4, because Motor,
                // Fine, Dimmer and Strobe are added in that order. The rule's condition channel 4
                // is that same channel. Reordering the Add calls above breaks this index.
                mode.Channels[3].Rules.Add(
                    new()
                    {
                        ConditionChannel = 4,
                        ValueMin = 1,
                        ValueMax = 255,
                        Function = "Strobe",
                    }
                );
            }

            // Only these modes carry direction, foreground, program and speed, which keeps the 44
            // CH LED block starting right after the strobe channel.
            if (channelCount is 13 or 52)
            {
                Add("Beam_Direction", "Custom", "Beam_DirectionNote");
                Add("Beam_Foreground", "Custom", "Beam_UnknownRange");
                Add("Beam_Program", "Program", "Beam_ProgramNote");
                Add("Beam_Speed", "Speed", "Beam_SpeedNote");
            }

            // This order decides the offsets of both the main colour channels and each LED's four
            // channels.
            string[] colors = ["Red", "Green", "Blue", "White"];
            if (channelCount is 6 or 13 or 52)
            {
                foreach (string name in colors)
                {
                    Add($"Beam_{name}", name, "Beam_Range");
                }
            }

            // The 13 CH mode pads its last channel with an unassigned entry to reach 13.
            if (channelCount == 13)
            {
                Add("Beam_Unused", "Unassigned", "Beam_UnusedNote");
            }

            if (channelCount is 44 or 52)
            {
                for (int led = 1; led <= 10; led++)
                {
                    foreach (string name in colors)
                    {
                        // Offsets are 1-based, so the next offset is the current count plus one.
                        int channel = mode.Channels.Count + 1;
                        // In 52 CH mode the LED channels start at offset 13. Offset 27 is the 15th
                        // LED entry (LED 4, Blue) and offset 34 is the 22nd (LED 6, Green), so
                        // those eight get the inferred note.
                        string cap =
                            channelCount == 52 && channel is >= 27 and <= 34 ? "Beam_Inferred" : "Beam_Range";
                        Add($"Beam_Led{name}", name, cap, led);
                    }
                }
            }

            profile.Modes.Add(mode);

            // Each loop pass declares its own local function, so Add always writes to that pass's
            // mode. Offset is Count + 1, which keeps offsets consecutive from 1 in the order
            // channels are added.
            void Add(
                string key,
                string function,
                string note = "Beam_Range",
                params object[] args
            ) =>
                mode.Channels.Add(
                    new()
                    {
                        Offset = mode.Channels.Count + 1,
                        Name = DesktopText.Format(key, args),
                        Function = function,
                        Notes = DesktopText.Get(note),
                    }
                );
        }

        return profile;
    }
}

/// <summary>
/// Represents a DMX profile that can be edited or shared.
/// </summary>
public sealed class DmxProfileDraft : ObservableObject
{
    /// <summary>
    /// Identifies whether the profile is marked as shared.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsShared
    {
        get => _isShared;
        set => SetProperty(ref _isShared, value);
    }

    /// <summary>
    /// Tracks whether this profile can be edited.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool CanEdit
    {
        get => _canEdit;
        set => SetProperty(ref _canEdit, value);
    }

    /// <summary>
    /// Tracks whether this profile can be deleted.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool CanDelete
    {
        get => _canDelete;
        set => SetProperty(ref _canDelete, value);
    }

    /// <summary>
    /// These flags are not serialized. A profile created or deserialized here starts editable and
    /// deletable and not shared.
    /// </summary>
    private bool _isShared;
    private bool _canEdit = true;
    private bool _canDelete = true;
    private Guid _id;

    /// <summary>
    /// Stores the deterministic identifier for this profile, creating one when it is missing.
    /// </summary>
    public Guid Id
    {
        get
        {
            // Once any Id has been read or assigned, _id is non-empty, and HasPersistentId reports
            // true from then on.
            if (_id != Guid.Empty)
                return _id;
            byte[] hash = System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes((Name ?? "").Trim().ToUpperInvariant())
            );
            // The Id is the first 16 bytes of a SHA-256 hash of the trimmed, upper-cased name, so
            // names differing only in case or outer whitespace get the same Id. It is cached on
            // first read, so renaming the profile afterwards leaves the Id unchanged.
            return _id = new(hash.AsSpan(0, 16));
        }
        set => _id = value;
    }

    /// <summary>
    /// Indicates whether the profile has a persistent identifier instead of a temporary one.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasPersistentId => _id != Guid.Empty;
    /// <summary>
    /// If Id is read before the name is changed, it is derived from this default name.
    /// </summary>
    private string _name = DesktopText.Get("UI_New_fixture_7393daea");

    /// <summary>
    /// Gets or sets the name for <see cref="Name" />.
    /// </summary>
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    private string _manufacturer = "";

    /// <summary>
    /// Gets or sets the manufacturer for <see cref="Manufacturer" />.
    /// </summary>
    public string Manufacturer
    {
        get => _manufacturer;
        set => SetProperty(ref _manufacturer, value);
    }

    /// <summary>
    /// Gets or sets the modes for <see cref="Modes" />.
    /// </summary>
    [System.Text.Json.Serialization.JsonObjectCreationHandling(
        System.Text.Json.Serialization.JsonObjectCreationHandling.Populate
    )]
    public System.Collections.ObjectModel.ObservableCollection<DmxModeDraft> Modes { get; } =
        new();

    /// <summary>
    /// Creates a copy for the requested operation.
    /// </summary>
    /// <returns>The result of the operation.</returns>
    public DmxProfileDraft Copy()
    {
        // Reading Id here fixes the source's derived Id as well, so both the source and the copy
        // keep it.
        DmxProfileDraft copy = new()
        {
            Id = Id,
            Name = Name,
            Manufacturer = Manufacturer,
        };
        foreach (DmxModeDraft mode in Modes)
        {
            // Each mode is copied on its own, so editing the copy's channels or rules leaves this
            // profile unchanged.
            copy.Modes.Add(mode.Copy());
        }

        return copy;
    }
}

/// <summary>
/// Represents the name and channels for one DMX mode.
/// </summary>
public sealed class DmxModeDraft : ObservableObject
{
    private string _name = DesktopText.Get("UI_Standard_ef669154");

    /// <summary>
    /// Gets or sets the name for <see cref="Name" />.
    /// </summary>
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    /// <summary>
    /// Gets or sets the collection of channels.
    /// </summary>
    [System.Text.Json.Serialization.JsonObjectCreationHandling(
        System.Text.Json.Serialization.JsonObjectCreationHandling.Populate
    )]
    public System.Collections.ObjectModel.ObservableCollection<DmxChannelDraft> Channels { get; } =
        new();

    /// <summary>
    /// Creates a copy for the requested operation.
    /// </summary>
    /// <returns>The result of the operation.</returns>
    public DmxModeDraft Copy()
    {
        // Channels are copied in order and their offsets copied as stored, not renumbered.
        DmxModeDraft copy = new() { Name = Name };
        foreach (DmxChannelDraft channel in Channels)
        {
            copy.Channels.Add(channel.Copy());
        }

        return copy;
    }
}

/// <summary>
/// Represents the offset, name, function, default value, notes, colors and rules for one channel.
/// </summary>
public sealed class DmxChannelDraft : ObservableObject
{
    private int _offset;
    private string _name = DesktopText.Get("UI_Channel_ce4683e7");
    private string _function = "Unassigned";
    private int _default;
    private string _notes = "";

    /// <summary>
    /// Gets or sets the offset of this channel within its fixture.
    /// </summary>
    public int Offset
    {
        get => _offset;
        set => SetProperty(ref _offset, value);
    }

    /// <summary>
    /// Gets or sets the name for <see cref="Name" />.
    /// </summary>
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    /// <summary>
    /// Gets or sets the function identifier used when matching.
    /// </summary>
    public string Function
    {
        get => _function;
        set => SetProperty(ref _function, value);
    }

    /// <summary>
    /// Gets or sets the value assigned to the channel by default.
    /// </summary>
    public int DefaultValue
    {
        get => _default;
        set => SetProperty(ref _default, value);
    }

    /// <summary>
    /// Gets or sets the notes for <see cref="Notes" />.
    /// </summary>
    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    /// <summary>
    /// Gets or sets the colors for <see cref="ColorPresets" />.
    /// </summary>
    public List<DmxColorPreset> ColorPresets { get; set; } = new();

    /// <summary>
    /// Gets or sets the function rules.
    /// </summary>
    public List<DmxFunctionRule> Rules { get; set; } = new();

    /// <summary>
    /// Creates a copy for the requested operation.
    /// </summary>
    /// <returns>The result of the operation.</returns>
    public DmxChannelDraft Copy() =>
        new()
        {
            Offset = Offset,
            Name = Name,
            Function = Function,
            DefaultValue = DefaultValue,
            Notes = Notes,
            ColorPresets = ColorPresets.Select(p => p with { }).ToList(),
            Rules = (Rules ?? throw new InvalidDataException(
                DesktopText.Get("UI_Invalid_channel_rules_f5cc7893")))
            .Select(r => r?.Copy() ?? throw new InvalidDataException(
                DesktopText.Get("UI_Invalid_channel_rule_25c9e463")))
            .ToList(),
        };
}

/// <summary>
/// Represents a value-to-display color mapping for a channel.
/// </summary>
public sealed record DmxColorPreset(string Name, int Value, string Color);

/// <summary>
/// Represents a condition that changes the displayed function for a channel.
/// </summary>
public sealed class DmxFunctionRule
{
    /// <summary>
    /// Gets or sets the condition channel.
    /// </summary>
    public int ConditionChannel { get; set; } = 1;

    /// <summary>
    /// Gets or sets the minimum condition channel value.
    /// </summary>
    public int ConditionMin { get; set; }

    /// <summary>
    /// Gets or sets the maximum condition channel value.
    /// </summary>
    public int ConditionMax { get; set; } = 255;

    /// <summary>
    /// Gets or sets the minimum triggered channel value.
    /// </summary>
    public int ValueMin { get; set; } = 1;

    /// <summary>
    /// Gets or sets the maximum triggered channel value.
    /// </summary>
    public int ValueMax { get; set; } = 255;

    /// <summary>
    /// Gets or sets the triggered function identifier.
    /// </summary>
    public string Function { get; set; } = "Strobe";

    /// <summary>
    /// Creates a copy for the requested operation.
    /// </summary>
    /// <returns>The result of the operation.</returns>
    public DmxFunctionRule Copy() => (DmxFunctionRule)MemberwiseClone();
}
