/*
 * Keeps the user's editable fixture profile library as a versioned JSON catalogue on disk. Load
 * reads the current file, or the legacy file if the current one is absent, or seeds the built-in
 * examples when neither exists. It then applies each pending revision step in ascending order and
 * saves as those steps require. Save validates copies of the profiles and writes them through a
 * temporary file. SaveUserEdits checks permissions on shared profiles, keeps timestamps for
 * unchanged definitions and journals deletions before saving. The shared-state, owner-access and
 * deletion-journal calls all use the directory two levels above the catalogue file as the library
 * root.
 */
using System.Text.Json;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

/// <summary>
/// Non-destructive user library for editable DMX profiles, separate from the built-in catalogue.
/// </summary>
public sealed class DmxProfileStore
{
    readonly string _path;
    /// <summary>
    /// Used only for reading, when the main file is missing. It defaults only when no explicit path
    /// is given, so a custom path never falls back to the default legacy file. Every save goes to
    /// _path, so after the first save the legacy file is no longer read.
    /// </summary>
    readonly string? _legacyPath;

    public DmxProfileStore(string? path = null, string? legacyPath = null)
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SoundBoard");
        _path = path ?? Path.Combine(root, "dmx", "profiles.json");
        _legacyPath = legacyPath ?? (path is null ? Path.Combine(root, "dmx-profiles.json") : null);
    }

    /// <summary>Loads saved profiles, or seeds the library with editable examples on first run.</summary>
    public List<DmxProfileDraft> Load()
    {
        var source = File.Exists(_path) ? _path : _legacyPath;
        if (source is null || !File.Exists(source))
        {
            var seeded = DmxProfilesPreview.CreateCatalogue().ToList();
            // Saving the seeded list at once, with revision 13, means the next Load reads a file
            // and skips every migration step.
            Save(seeded);
            return seeded;
        }

        var catalogue = JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(source));
        if (catalogue is null || catalogue.Version != 1 || catalogue.Profiles is null)
            throw new InvalidDataException(DesktopText.Get("UI_Unsupported_fixture_catalogue_63728758"));

        // Captured before the migration steps run. It forces a save further down when the stored
        // revision is already 10 or higher.
        var upgradedIdentity = catalogue.Profiles.Any(p => !p.HasPersistentId);
        Validate(catalogue.Profiles);
        // Each block runs when the stored revision is below its number, so a revision-0 file
        // passes through every block in order. Additions match on trimmed, case-insensitive names,
        // so a user profile with the same name blocks the built-in one.
        if (catalogue.BuiltInRevision < 1)
        {
            var showtec = DmxProfilesPreview.CreateShowtecPar56();
            if (!catalogue.Profiles.Any(p =>
                    string.Equals(p.Name.Trim(), showtec.Name, StringComparison.OrdinalIgnoreCase)))
                catalogue.Profiles.Add(showtec);
        }

        if (catalogue.BuiltInRevision < 3)
        {
            // Rebuilds the earlier built-in form, with two conditional rules on channel index 4,
            // and compares serialized JSON. Only a profile whose serialized form is identical has
            // those rules cleared; any edit leaves it untouched.
            var old = DmxProfilesPreview.CreateShowtecPar56();
            old.Modes[0].Channels[4].Rules.Add(new DmxFunctionRule
            { ConditionChannel = 6, ConditionMin = 0, ConditionMax = 63,
                ValueMin = 1, ValueMax = 255, Function = "Strobe" });
            old.Modes[0].Channels[4].Rules.Add(new DmxFunctionRule
            { ConditionChannel = 6, ConditionMin = 64, ConditionMax = 191,
                ValueMin = 0, ValueMax = 255, Function = "Speed" });
            foreach (var profile in catalogue.Profiles)
                if (JsonSerializer.Serialize(profile) == JsonSerializer.Serialize(old))
                    profile.Modes[0].Channels[4].Rules.Clear();
        }

        if (catalogue.BuiltInRevision < 4)
        {
            var movingHead = DmxProfilesPreview.CreateMovingHead18();
            if (!catalogue.Profiles.Any(p =>
                    string.Equals(p.Name.Trim(), movingHead.Name, StringComparison.OrdinalIgnoreCase)))
                catalogue.Profiles.Add(movingHead);
        }

        if (catalogue.BuiltInRevision < 5)
        {
            var named = DmxProfilesPreview.CreateMovingHead18();
            // The exact, case-sensitive old name must be present and the new name must be unused.
            // A manufacturer is copied only when the existing one is blank.
            var previous = catalogue.Profiles.FirstOrDefault(p =>
                p.Name == "Moving Head 18 CH (manual 2026-09-25)");
            if (previous is not null && !catalogue.Profiles.Any(p =>
                    string.Equals(p.Name.Trim(), named.Name, StringComparison.OrdinalIgnoreCase)))
            {
                previous.Name = named.Name;
                if (string.IsNullOrWhiteSpace(previous.Manufacturer))
                    previous.Manufacturer = named.Manufacturer;
            }
        }

        if (catalogue.BuiltInRevision < 6)
        {
            var named = DmxProfilesPreview.CreateMovingHead18();
            // Notes are replaced only while they still hold the exact old text, so notes the user
            // has edited survive. The new text comes from channel index 5 of the stock first mode.
            foreach (var profile in catalogue.Profiles.Where(p => p.Name == named.Name))
            foreach (var mode in profile.Modes.Where(m => m.Name == "18 CH"))
            foreach (var channel in mode.Channels.Where(c =>
                         c.Offset == 6 && c.Function == "Color wheel" && c.Notes ==
                         "Manual setpoints: 0 white; 5/10/15/20/25/30/35/40/45 colours 1-9 (45-49 colour 9). 50 white+1; 55/60/65/70/75/80/85/90 adjacent colour pairs; 95-99 colour 9+white. 100-255 rotation, slow to fast. Actual colour names not supplied."))
                channel.Notes = named.Modes[0].Channels[5].Notes;
        }

        if (catalogue.BuiltInRevision < 7)
        {
            var stock = DmxProfilesPreview.CreateMovingHead18();
            foreach (var profile in catalogue.Profiles.Where(p => p.Name == stock.Name))
            foreach (var mode in profile.Modes.Where(m => m.Name == "18 CH"))
            foreach (var channel in mode.Channels.Where(c =>
                         c.Offset == 6 && c.Function == "Color wheel" && c.ColorPresets.Count == 0))
                channel.ColorPresets = stock.Modes[0].Channels[5].ColorPresets
                    .Select(p => p with { }).ToList();
            // Save always stamps revision 13, but the in-memory BuiltInRevision keeps its old
            // value, so the later blocks still run during this Load. Each Save validates again and
            // throws if an added profile is invalid.
            Save(catalogue.Profiles);
        }

        if (catalogue.BuiltInRevision < 8)
        {
            var beam = DmxMovingBeamProfile.Create();
            // Matches by Id or by name, so a renamed copy that keeps the built-in Id also prevents
            // the addition.
            if (!catalogue.Profiles.Any(p => p.Id == beam.Id ||
                string.Equals(p.Name.Trim(), beam.Name, StringComparison.OrdinalIgnoreCase)))
                catalogue.Profiles.Add(beam);
            Save(catalogue.Profiles);
        }

        if (catalogue.BuiltInRevision < 9)
        {
            var profile = DmxDualPrism20Profile.Create();
            if (!catalogue.Profiles.Any(p => p.Id == profile.Id ||
                string.Equals(p.Name.Trim(), profile.Name, StringComparison.OrdinalIgnoreCase)))
                catalogue.Profiles.Add(profile);
            Save(catalogue.Profiles);
        }

        if (catalogue.BuiltInRevision < 10)
        {
            var profile = DmxProfilesPreview.CreateUkingPar();
            if (!catalogue.Profiles.Any(p => p.Id == profile.Id ||
                                             string.Equals(p.Name.Trim(), profile.Name,
                                                 StringComparison.OrdinalIgnoreCase)))
                catalogue.Profiles.Add(profile);
            Save(catalogue.Profiles);
        }
        else if (upgradedIdentity)
        {
            // Persists identity changes that no migration step would otherwise save.
            Save(catalogue.Profiles);
        }

        if (catalogue.BuiltInRevision < 11)
        {
            // Runs over every mode of every profile, including profiles added by the blocks above.
            foreach (var mode in catalogue.Profiles.SelectMany(p => p.Modes))
                DmxEffectProfileUpgrade.Upgrade(mode);
            Save(catalogue.Profiles);
        }

        if (catalogue.BuiltInRevision < 12)
        {
            var profile = DmxSplashPwrProfile.Create();
            if (!catalogue.Profiles.Any(p => p.Id == profile.Id ||
                                             string.Equals(p.Name.Trim(), profile.Name,
                                                 StringComparison.OrdinalIgnoreCase)))
                catalogue.Profiles.Add(profile);
            Save(catalogue.Profiles);
        }

        if (catalogue.BuiltInRevision < 13)
        {
            var profile = DmxPerimetraleProfile.Create();
            if (!catalogue.Profiles.Any(p => p.Id == profile.Id ||
                                             string.Equals(p.Name.Trim(), profile.Name, StringComparison.OrdinalIgnoreCase)))
                catalogue.Profiles.Add(profile);
            Save(catalogue.Profiles);
        }

        // When the file was already at revision 13, nothing was written during this call unless
        // identities needed saving.
        return catalogue.Profiles;
    }

    /// <summary>
    /// Reloads from the library root on every access and keeps only states whose Kind is "profile".
    /// </summary>
    public List<SharedDmxState> SharedProfiles => SharedDmxStateStore
        .Load(Path.GetDirectoryName(Path.GetDirectoryName(_path))!)
        .Where(s => s.Kind == "profile").ToList();

    public void RestoreOwnerAccess(Guid userId) =>
        SharedDmxStateStore.RestoreOwnerAccess(Path.GetDirectoryName(Path.GetDirectoryName(_path))!, userId);

    /// <summary>
    /// Load may seed or migrate the stored file as a side effect. Duplicate Ids in the incoming
    /// profiles make ToDictionary throw.
    /// </summary>
    public void ValidateSharedEdits(IEnumerable<DmxProfileDraft> profiles)
    {
        var shared = SharedProfiles;
        if (shared.Count == 0) return;
        var incoming = profiles.ToDictionary(p => p.Id);
        var existing = Load().ToDictionary(p => p.Id);
        foreach (var state in shared)
        {
            // "&&" binds tighter than "||". A shared profile missing from the incoming set
            // therefore throws whatever its permissions. Otherwise the call throws only if the
            // state is inactive or not editable and the draft's JSON differs from the saved one.
            if (!incoming.TryGetValue(state.Id, out var draft) ||
                (!state.Active || !state.CanEdit) &&
                existing.TryGetValue(state.Id, out var saved) &&
                JsonSerializer.Serialize(saved) != JsonSerializer.Serialize(draft))
                throw new InvalidOperationException(DesktopText.Get("Sharing_ResourceReadOnly"));
        }
    }

    public void Save(IEnumerable<DmxProfileDraft> profiles)
    {
        // Later steps serialize the results of Copy(), not the caller's objects.
        var copy = profiles.Select(p => p.Copy()).ToList();
        Validate(copy);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // A unique temporary name next to the target keeps File.Replace and File.Move in one
        // directory. The null backup argument means no backup file is kept.
        var temporary = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporary,
                JsonSerializer.Serialize(new Catalogue(1, copy, 13),
                    new JsonSerializerOptions { WriteIndented = true }));
            if (File.Exists(_path))
                File.Replace(temporary, _path, null);
            else
                File.Move(temporary, _path);
        }
        finally
        {
            // Removes the temporary file whenever the write, replace or move failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public void SaveUserEdits(IEnumerable<DmxProfileDraft> profiles, IEnumerable<Guid> deletedIds)
    {
        var saved = profiles.ToList();
        Validate(saved);
        ValidateSharedEdits(saved);
        var present = saved.Select(p => p.Id).ToHashSet();
        var existing = Load().ToDictionary(p => p.Id);
        var now = DateTimeOffset.UtcNow;
        // A profile whose definition matches the stored one keeps its old timestamp, while new or
        // changed profiles get the current time. This sets LastModifiedUtc on the caller's
        // objects.
        foreach (var profile in saved)
            profile.LastModifiedUtc = existing.TryGetValue(profile.Id, out var old) &&
                                      DmxLibraryService.ProfileDefinition(old) == DmxLibraryService.ProfileDefinition(profile)
                ? old.LastModifiedUtc
                : now;

        // Only Ids that exist in the stored library and are absent from the saved set are
        // journaled.
        var removedUserProfiles = deletedIds.Where(id => existing.ContainsKey(id) && !present.Contains(id))
            .Select(id => new CloudSyncEntityKey(CloudSyncEntityKind.FixtureProfile, id)).ToList();
        var activeRoot = Path.GetDirectoryName(Path.GetDirectoryName(_path));
        if (removedUserProfiles.Count > 0)
            CloudDeletionJournal.ForActiveLibrary(activeRoot!)?.Record(removedUserProfiles);
        Save(saved);
    }

    /// <summary>
    /// Throws InvalidDataException carrying the preview's Error text when validation fails.
    /// </summary>
    static void Validate(IEnumerable<DmxProfileDraft> profiles)
    {
        var preview = new DmxProfilesPreview(profiles);
        if (!preview.Validate())
            throw new InvalidDataException(preview.Error);
    }

    /// <summary>
    /// BuiltInRevision defaults to 0, so a file that lacks it runs every migration step.
    /// </summary>
    public sealed record Catalogue(int Version, List<DmxProfileDraft> Profiles,
        int BuiltInRevision = 0);
}
