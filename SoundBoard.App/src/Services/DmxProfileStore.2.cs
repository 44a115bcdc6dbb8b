/*
 * Keeps the fixture-profile catalogue in a versioned JSON file under local application data,
 * falling back to an older single-file location when reading. Load reads and validates the
 * catalogue, writes the stock catalogue on first run, then applies one-time upgrades keyed by
 * BuiltInRevision and saves so later loads skip them. Save validates copies and writes them
 * through a temporary file, stamped with revision 11. SaveUserEdits also checks library-shared
 * profiles against their state on disk and journals deleted IDs before saving. The library root
 * used for sharing and journaling is two directories above the catalogue file.
 */
using System.IO;
using System.Text.Json;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

public sealed class DmxProfileStore
{
    public void RestoreOwnerAccess(Guid userId) => SharedDmxStateStore.RestoreOwnerAccess(Path.GetDirectoryName(Path.GetDirectoryName(_path))!, userId);

    /// <summary>
    /// Shared state is reloaded from disk on every access, and only entries whose Kind is "profile"
    /// are kept.
    /// </summary>
    public List<SharedDmxState> SharedProfiles => SharedDmxStateStore.Load(Path.GetDirectoryName(Path.GetDirectoryName(_path))!)
        .Where(s => s.Kind == "profile").ToList();

    /// <summary>
    /// Throws if any shared profile is missing from the edited set, or if an inactive or
    /// non-editable one serializes differently from the stored copy. Because whole JSON texts are
    /// compared, any field change counts. Duplicate IDs in the edited set make ToDictionary throw.
    /// </summary>
    public void ValidateSharedEdits(IEnumerable<DmxProfileDraft> profiles)
    {
        var shared = SharedDmxStateStore.Load(Path.GetDirectoryName(Path.GetDirectoryName(_path))!)
            .Where(s => s.Kind == "profile").ToList();
        // With nothing shared, Load is never called, so no file write can happen here.
        if (shared.Count == 0) return;
        var remote = profiles.ToDictionary(p => p.Id);
        // Load can itself write the file, either the first-run defaults or the results of an
        // upgrade.
        var local = Load().ToDictionary(p => p.Id);
        foreach (var item in shared)
        {
            // A shared profile may not be dropped; a read-only one may not be
            // changed from its state on disk.
            if (!remote.TryGetValue(item.Id, out var edited)
                || (!item.Active || !item.CanEdit)
                && local.TryGetValue(item.Id, out var current)
                && JsonSerializer.Serialize(current) != JsonSerializer.Serialize(edited))
                throw new InvalidOperationException(DesktopText.Get("Sharing_ResourceReadOnly"));
        }
    }

    private readonly string _path, _legacyPath;
    public DmxProfileStore(string? path = null, string? legacyPath = null)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoundBoard");
        _path = path ?? Path.Combine(dir, "dmx", "profiles.json");
        // The legacy file is only used with the default path. A caller-supplied path gets null
        // here, so only that file is ever read.
        _legacyPath = legacyPath ?? (path == null ? Path.Combine(dir, "dmx-profiles.json") : null!);
    }
    public List<DmxProfileDraft> Load()
    {
        // The current file wins when both exist. Save only writes _path, so once saved, the legacy
        // file is no longer read.
        var path = File.Exists(_path) ? _path : _legacyPath;
        // Missing file on first run: persist the catalogue once. A stale-version
        // or unsafe supplied file still fails below and is never
        // replaced by this first-run defaulting path.
        if (path == null || !File.Exists(path))
        {
            var defaults = DmxProfilesPreview.CreateCatalogue().ToList();
            Save(defaults);
            return defaults;
        }
        var data = JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(path));
        // Only version 1 is accepted. An unreadable catalogue throws instead of being overwritten
        // with defaults.
        if (data is null || data.Version != 1 || data.Profiles == null)
            throw new InvalidDataException(DesktopText.Get("UI_Unsupported_fixture_catalogue_63728758"));
        // Captured before the upgrades run. If the stored revision is already 10 or higher, this
        // alone triggers a save.
        var hadLocalIds = data.Profiles.Any(p => !p.HasPersistentId);
        Validate(data.Profiles);
        // Each block runs only when the stored revision is below its number, so a file at 0 runs
        // all of them in order. Save always writes 11, so a saved file skips every block.
        if (data.BuiltInRevision < 1)
        {
            var showtec = DmxProfilesPreview.CreateShowtecPar56();
            // The profile is added only if no existing profile has the same trimmed name, compared
            // case-insensitively.
            if (!data.Profiles.Any(p => string.Equals(p.Name.Trim(), showtec.Name, StringComparison.OrdinalIgnoreCase)))
                data.Profiles.Add(showtec);
        }
        if (data.BuiltInRevision < 3)
        {
            // Rebuilds the earlier default shape. Only profiles whose JSON matches it exactly lose
            // those rules, so user-edited copies are left alone.
            var oldStrobeDefaults = DmxProfilesPreview.CreateShowtecPar56();
            oldStrobeDefaults.Modes[0].Channels[4].Rules.Add(new() { ConditionChannel = 6, ConditionMin = 0, ConditionMax = 63, ValueMin = 1, ValueMax = 255, Function = "Strobe" });
            oldStrobeDefaults.Modes[0].Channels[4].Rules.Add(new() { ConditionChannel = 6, ConditionMin = 64, ConditionMax = 191, ValueMin = 0, ValueMax = 255, Function = "Speed" });
            foreach (var profile in data.Profiles)
                if (JsonSerializer.Serialize(profile) == JsonSerializer.Serialize(oldStrobeDefaults))
                    profile.Modes[0].Channels[4].Rules.Clear();
        }
        if (data.BuiltInRevision < 4)
        {
            var movingHead = DmxProfilesPreview.CreateMovingHead18();
            if (!data.Profiles.Any(p => string.Equals(p.Name.Trim(), movingHead.Name, StringComparison.OrdinalIgnoreCase)))
                data.Profiles.Add(movingHead);
        }
        if (data.BuiltInRevision < 5)
        {
            var named = DmxProfilesPreview.CreateMovingHead18();
            var wrongStarterName = data.Profiles.FirstOrDefault(
                p => p.Name == "Moving Head 18 CH (manual 2026-09-25)");
            // Renames only when the exact old name is present and the stock name is free, which
            // avoids producing two profiles with the same name.
            if (wrongStarterName is not null
                && !data.Profiles.Any(p => string.Equals(p.Name.Trim(), named.Name, StringComparison.OrdinalIgnoreCase)))
            {
                wrongStarterName.Name = named.Name;
                if (string.IsNullOrWhiteSpace(wrongStarterName.Manufacturer))
                    wrongStarterName.Manufacturer = named.Manufacturer;
            }
        }
        if (data.BuiltInRevision < 6)
        {
            // Existing stock profiles retain their names/IDs; only untouched old
            // placeholder text is replaced by the current stock notes.
            var named = DmxProfilesPreview.CreateMovingHead18();
            const string stale = "Manual setpoints: 0 white; 5/10/15/20/25/30/35/40/45 colours 1-9 (45-49 colour 9). 50 white+1; 55/60/65/70/75/80/85/90 adjacent colour pairs; 95-99 colour 9+white. 100-255 rotation, slow to fast. Actual colour names not supplied.";
            foreach (var profile in data.Profiles.Where(p => p.Name == named.Name))
                foreach (var mode in profile.Modes.Where(m => m.Name == "18 CH"))
                    foreach (var channel in mode.Channels.Where(c => c.Offset == 6 && c.Function == "Color wheel" && c.Notes == stale))
                        channel.Notes = named.Modes[0].Channels[5].Notes;
        }
        if (data.BuiltInRevision < 7)
        {
            // Restore the stock colour presets where the stock wheel channel has none.
            var stock = DmxProfilesPreview.CreateMovingHead18();
            foreach (var profile in data.Profiles.Where(p => p.Name == stock.Name))
                foreach (var mode in profile.Modes.Where(m => m.Name == "18 CH"))
                    foreach (var channel in mode.Channels.Where(c => c.Offset == 6
                        && c.Function == "Color wheel" && c.ColorPresets.Count == 0))
                        channel.ColorPresets = stock.Modes[0].Channels[5].ColorPresets
                            .Select(p => p with {}).ToList();
            // Saving stamps revision 11 on disk, but data.BuiltInRevision in memory is unchanged,
            // so the later blocks still run during this call.
            Save(data.Profiles);
        }
        if (data.BuiltInRevision < 8)
        {
            var beam = DmxMovingBeamProfile.Create();
            // Skipped if a profile with the same ID or the same name already exists.
            if (!data.Profiles.Any(p => p.Id == beam.Id
                || string.Equals(p.Name.Trim(), beam.Name, StringComparison.OrdinalIgnoreCase)))
                data.Profiles.Add(beam);
            Save(data.Profiles);
        }
        if (data.BuiltInRevision < 9)
        {
            var profile = DmxDualPrism20Profile.Create();
            if (!data.Profiles.Any(p => p.Id == profile.Id
                || string.Equals(p.Name.Trim(), profile.Name, StringComparison.OrdinalIgnoreCase)))
                data.Profiles.Add(profile);
            Save(data.Profiles);
        }
        if (data.BuiltInRevision < 10)
        {
            var profile = DmxProfilesPreview.CreateUkingPar();
            if (!data.Profiles.Any(p => p.Id == profile.Id
                || string.Equals(p.Name.Trim(), profile.Name, StringComparison.OrdinalIgnoreCase)))
                data.Profiles.Add(profile);
            Save(data.Profiles);
        }
        else if (hadLocalIds) Save(data.Profiles);
        if (data.BuiltInRevision < 11)
        {
            // Every mode of every profile is upgraded, not only stock ones.
            foreach (var mode in data.Profiles.SelectMany(p => p.Modes))
                DmxEffectProfileUpgrade.Upgrade(mode);
            Save(data.Profiles);
        }
        // Returns the deserialized objects, not the copies that Save wrote.
        return data.Profiles;
    }
    public void Save(IEnumerable<DmxProfileDraft> profiles)
    {
        // Serializes copies rather than the caller's objects.
        var copy = profiles.Select(p => p.Copy()).ToList();
        Validate(copy);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // A unique temporary name keeps concurrent saves apart. Replace swaps the file into place,
        // and Move handles the first write. The finally block removes the temporary file if
        // writing or moving failed.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The version and revision are fixed, so reloading this file runs no upgrades.
            File.WriteAllText(temp, JsonSerializer.Serialize(new Catalogue(1, copy, 11),
                new JsonSerializerOptions { WriteIndented = true }));
            if (File.Exists(_path)) File.Replace(temp, _path, null);
            else File.Move(temp, _path);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    public void SaveUserEdits(IEnumerable<DmxProfileDraft> profiles, IEnumerable<Guid> deletedIds)
    {
        // Materialized once, so validation, the shared checks and the save all see the same items.
        var draft = profiles.ToList();
        Validate(draft);
        ValidateSharedEdits(draft);
        var ids = draft.Select(p => p.Id).ToHashSet();
        var existing = Load().Select(p => p.Id).ToHashSet();
        // Only IDs that exist on disk and are absent from the new set are journaled. Unknown or
        // retained IDs are ignored.
        var removed = deletedIds
            .Where(id => existing.Contains(id) && !ids.Contains(id))
            .Select(id => new CloudSyncEntityKey(CloudSyncEntityKind.FixtureProfile, id))
            .ToList();
        var libraryRoot = Path.GetDirectoryName(Path.GetDirectoryName(_path))!;
        // If no journal is available for the library, nothing is recorded, but the save still
        // happens.
        if (removed.Count > 0) CloudDeletionJournal.ForActiveLibrary(libraryRoot)?.Record(removed);
        Save(draft);
    }
    private static void Validate(IEnumerable<DmxProfileDraft> profiles)
    {
        // Validation is delegated to the preview editor, and its Error text becomes the exception
        // message.
        var editor = new DmxProfilesPreview(profiles);
        if (!editor.Validate())
            throw new InvalidDataException(editor.Error);
    }
    /// <summary>
    /// BuiltInRevision defaults to 0 when it is absent from the JSON, so older files run every
    /// upgrade.
    /// </summary>
    public sealed record Catalogue(int Version, List<DmxProfileDraft> Profiles, int BuiltInRevision = 0);
}
