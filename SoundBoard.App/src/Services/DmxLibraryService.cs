/*
 * Keeps DMX timelines as one JSON file per id in a timelines folder beside a profile store, and
 * moves them in and out as versioned library snapshots. Find and List read each file, check its
 * id, apply strobe calibration from the loaded profiles and validate the timeline. Save, Delete
 * and an overwriting Merge first check shared-state records and refuse changes to shared timelines
 * the user may not edit. Snapshots can be captured whole or for chosen entries, replaced wholesale
 * for sync, merged with per-conflict choices, or written to and read from zip archives.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using SoundBoard.App.Models;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

public sealed class DmxLibraryService
{
    /// <summary>
    /// Static, so every instance, whatever its Root, takes the same lock; C# locks are reentrant,
    /// which lets Capture and Merge call List while holding it.
    /// </summary>
    private static readonly object Gate = new();
    public string Root { get; }
    public string TimelinesFolder => Path.Combine(Root, "dmx", "timelines");
    public DmxProfileStore Profiles { get; }

    public DmxLibraryService(string? root = null)
    {
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoundBoard");
        Profiles = new DmxProfileStore(Path.Combine(Root, "dmx", "profiles.json"), Path.Combine(Root, "dmx-profiles.json"));
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and Guid.TryParse in List accepts it
    /// back from the file name.
    /// </summary>
    private string EntryPath(Guid id) => Path.Combine(TimelinesFolder, id.ToString("N") + ".json");

    public DmxLibraryEntry? Find(Guid id)
    {
        lock (Gate)
        {
            var path = EntryPath(id);
            if (!File.Exists(path)) return null;
            var entry = JsonSerializer.Deserialize<DmxLibraryEntry>(File.ReadAllText(path)) ?? throw new InvalidDataException(DesktopText.Get("UI_Invalid_timeline_library_identifier_aaa96804"));
            // A file whose stored id differs from the requested id is rejected rather than
            // returned under the wrong key.
            if (entry.Id != id) throw new InvalidDataException(DesktopText.Get("UI_Invalid_timeline_library_identifier_aaa96804"));
            // Calibration from the current profiles is applied before validation, so the timeline
            // is checked as it will be used.
            DmxStrobeCalibration.ApplyProfiles(entry.Timeline.Tracks, Profiles.Load());
            DmxTimelineStore.Validate(entry.Timeline); return entry;
        }
    }

    public List<DmxLibraryEntry> List()
    {
        lock (Gate)
        {
            if (!Directory.Exists(TimelinesFolder)) return new List<DmxLibraryEntry>();
            // Profiles are loaded once and shared by every entry in the listing.
            var profiles = Profiles.Load();
            return Directory.GetFiles(TimelinesFolder, "*.json").Select(path =>
            {
                var entry = JsonSerializer.Deserialize<DmxLibraryEntry>(File.ReadAllText(path)) ?? throw new InvalidDataException(DesktopText.Get("UI_Invalid_timeline_library_entry_4daa0616"));
                // An empty id, a file name that is not a GUID, or a name that differs from the
                // stored id makes the whole listing throw, not just skip that file.
                if (entry.Id == Guid.Empty || !Guid.TryParse(Path.GetFileNameWithoutExtension(path), out var fileId) || fileId != entry.Id)
                    throw new InvalidDataException(DesktopText.Get("UI_Invalid_timeline_library_identifier_aaa96804"));
                DmxStrobeCalibration.ApplyProfiles(entry.Timeline.Tracks, profiles);
                DmxTimelineStore.Validate(entry.Timeline); return entry;
            }).OrderBy(e => e.Timeline.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// A null or empty id creates a new timeline with a fresh id; any other id overwrites that id's
    /// file.
    /// </summary>
    public Guid Save(Guid? id, string name, IEnumerable<DmxTimelineTrack> tracks, bool loop = false, string? referenceVideoPath = null)
    {
        // Guid.Empty also goes through the shared check even though it later gets a new id.
        if (id is { } sharedId) ValidateSharedEdit(sharedId);
        // Round-tripping through DmxTimelineStore.Serialize builds the stored document in the same
        // shape the store writes.
        var document = JsonSerializer.Deserialize<DmxTimelineDocument>(DmxTimelineStore.Serialize(name, tracks, loop, referenceVideoPath))!;
        var entry = new DmxLibraryEntry(id is { } guid && guid != Guid.Empty ? guid : Guid.NewGuid(), document) { LastSavedUtc = DateTimeOffset.UtcNow };
        lock (Gate)
        {
            Directory.CreateDirectory(TimelinesFolder);
            DmxTimelineStore.Save(EntryPath(entry.Id), JsonSerializer.Serialize(entry));
        }

        return entry.Id;
    }

    private void ValidateSharedEdit(Guid id, bool delete = false)
    {
        // For a delete, any shared record for this timeline blocks it; for an edit, only an
        // inactive or non-editable record does.
        if (SharedDmxStateStore.Load(Root).Any(s => s.Kind == "timeline" && s.Id == id && (delete || !s.Active || !s.CanEdit)))
            throw new InvalidOperationException(DesktopText.Get("Sharing_ResourceReadOnly"));
    }
    public void Delete(Guid id)
    {
        ValidateSharedEdit(id, true);
        lock (Gate)
        {
            // A missing file returns without recording anything in the deletion journal.
            if (!File.Exists(EntryPath(id))) return;
            // The deletion is journaled before the file is removed; when no active library journal
            // exists the ?. skips recording.
            CloudDeletionJournal.ForActiveLibrary(Root)?.Record(new[] { new CloudSyncEntityKey(CloudSyncEntityKind.Timeline, id) });
            File.Delete(EntryPath(id));
        }
    }

    public DmxLibrarySnapshot Capture()
    {
        lock (Gate) return new DmxLibrarySnapshot(1, List(), Profiles.Load());
    }

    public DmxLibrarySnapshot CaptureSelected(IEnumerable<DmxLibraryEntry> entries)
    {
        var selected = entries.ToList();
        var profiles = Profiles.Load();
        // Names are collected case-insensitively from non-group tracks only, since group tracks
        // are not matched to a profile here.
        var requiredNames = selected.SelectMany(e => e.Timeline.Tracks).Where(t => !t.IsGroup).Select(t => t.ProfileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Copies are taken so adding modes below does not change the stored profiles.
        var outputProfiles = profiles.Where(p => requiredNames.Contains(p.Name)).Select(p => p.Copy()).ToList();
        foreach (var track in selected.SelectMany(e => e.Timeline.Tracks).Where(t => !t.IsGroup))
        {
            var profile = outputProfiles.FirstOrDefault(p => p.Name.Equals(track.ProfileName, StringComparison.OrdinalIgnoreCase));
            if (profile is null)
            {
                // A track naming an unknown profile gets a new profile holding only the modes its
                // tracks use.
                profile = new DmxProfileDraft { Name = track.ProfileName };
                outputProfiles.Add(profile);
            }

            // Modes are compared by their serialized JSON, so a mode equal in every field is not
            // added twice.
            if (!profile.Modes.Any(m => JsonSerializer.Serialize(m) == JsonSerializer.Serialize(track.Mode)))
            {
                var imported = track.Mode.Copy();
                // The suffix is always built from the original name: a clashing mode "Default"
                // becomes "Default (saved 1)", then "Default (saved 2)" if that is taken too.
                var baseName = imported.Name; var suffix = 1;
                while (profile.Modes.Any(m => m.Name.Equals(imported.Name, StringComparison.OrdinalIgnoreCase))) imported.Name = $"{baseName} (saved {suffix++})";
                profile.Modes.Add(imported);
            }
        }

        var snapshot = new DmxLibrarySnapshot(1, selected, outputProfiles);
        Validate(snapshot);
        return snapshot;
    }

    public void ReplaceForSync(DmxLibrarySnapshot snapshot)
    {
        Validate(snapshot);
        lock (Gate)
        {
            Directory.CreateDirectory(TimelinesFolder);
            var keep = snapshot.Timelines.Select(t => t.Id).ToHashSet();
            // Stale ids are found before anything is written; List also throws on any unreadable
            // local file, aborting before any change.
            var stale = List().Where(t => !keep.Contains(t.Id)).ToList();

            // Remote timelines and profiles are written first and stale files removed last.
            foreach (var remote in snapshot.Timelines)
                DmxTimelineStore.Save(EntryPath(remote.Id), JsonSerializer.Serialize(remote));

            Profiles.Save(snapshot.Profiles);

            foreach (var obsolete in stale)
                File.Delete(EntryPath(obsolete.Id));
        }
    }

    public static void Validate(DmxLibrarySnapshot snapshot)
    {
        if (snapshot.Version != 1 || snapshot.Timelines is null || snapshot.Profiles is null)
            throw new InvalidDataException(DesktopText.Get("UI_Unsupported_DMX_library_format_aa4f5e3d"));
        var ids = new HashSet<Guid>();
        foreach (var entry in snapshot.Timelines)
        {
            // Rejects a null entry, an empty id, a repeated id (HashSet.Add returns false) or a
            // missing timeline.
            if (entry is null || entry.Id == Guid.Empty || !ids.Add(entry.Id) || entry.Timeline is null)
                throw new InvalidDataException(DesktopText.Get("UI_Invalid_or_duplicate_timeline_ID_5cdf8292"));
            DmxTimelineStore.Validate(entry.Timeline);
        }
        var probe = new DmxProfilesPreview(snapshot.Profiles);
        if (!probe.Validate()) throw new InvalidDataException(probe.Error);
    }

    public int Merge(DmxLibrarySnapshot snapshot, Func<DmxTimelineConflict, DmxTimelineConflictChoice>? resolve = null, IDictionary<Guid, Guid>? importedIds = null)
    {
        Validate(snapshot);
        lock (Gate)
        {
            var active = List().ToDictionary(e => e.Id);
            var updates = new List<DmxLibraryEntry>();
            foreach (var incoming in snapshot.Timelines)
            {
                var incomingJson = JsonSerializer.Serialize(incoming.Timeline);
                // An incoming timeline matches a local one by id first, then by case-insensitive
                // name.
                var local = active.GetValueOrDefault(incoming.Id) ??
                            active.Values.FirstOrDefault(e => e.Timeline.Name.Equals(incoming.Timeline.Name, StringComparison.OrdinalIgnoreCase));
                // The mapping is recorded even when the conflict is later resolved by keeping the
                // local copy.
                if (importedIds is not null) importedIds[incoming.Id] = local?.Id ?? incoming.Id;
                var id = incoming.Id;
                if (local is not null)
                {
                    // Identical serialized timelines need no write and raise no conflict.
                    if (JsonSerializer.Serialize(local.Timeline) == incomingJson) continue;
                    if (resolve is null) throw new InvalidOperationException(DesktopText.Get("UI_A_timeline_conflict_requires_a_96dccbb2"));
                    // Any choice other than Overwrite leaves the local timeline untouched.
                    if (resolve(new DmxTimelineConflict(local, incoming)) != DmxTimelineConflictChoice.Overwrite) continue;
                    ValidateSharedEdit(local.Id);
                    // Overwriting reuses the local id, so a name match replaces that file instead
                    // of adding a second timeline.
                    id = local.Id;
                }
                // Updating active lets a later incoming entry match this one; RemoveAll keeps only
                // the last write per id in updates.
                var next = incoming with { Id = id }; active[id] = next; updates.RemoveAll(e => e.Id == id); updates.Add(next);
            }

            var profiles = Profiles.Load();
            foreach (var incoming in snapshot.Profiles)
            {
                // A profile with the same id and the same definition is already present and is
                // skipped.
                if (profiles.Any(p => p.Id == incoming.Id && ProfileDefinition(p) == ProfileDefinition(incoming))) continue;
                var profile = incoming.Copy(); var baseName = profile.Name; var suffix = 1;
                // Only a same-name profile with a different definition forces a rename, e.g. "Par"
                // then "Par (imported 1)".
                while (profiles.Any(p => string.Equals(p.Name, profile.Name, StringComparison.OrdinalIgnoreCase) && ProfileDefinition(p) != ProfileDefinition(profile)))
                    profile.Name = $"{baseName} (imported {suffix++})";
                // If a same-name profile with an equal definition exists after renaming, the
                // incoming copy is not added.
                if (!profiles.Any(p => string.Equals(p.Name, profile.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // An id already used by another profile gets a fresh id so ids stay unique.
                    if (profiles.Any(p => p.Id == profile.Id)) profile.Id = Guid.NewGuid();
                    profiles.Add(profile);
                }
            }

            // Persist all files before replacing older content. On any I/O failure,
            // restore previous bytes so a merge never publishes a partial library.
            Directory.CreateDirectory(TimelinesFolder);
            // Each path maps to its previous text, or null when the file did not exist before this
            // merge.
            var backups = new Dictionary<string, string?>();
            try
            {
                foreach (var entry in updates)
                {
                    var path = EntryPath(entry.Id);
                    backups[path] = File.Exists(path) ? File.ReadAllText(path) : null;
                    DmxTimelineStore.Save(path, JsonSerializer.Serialize(entry));
                }
                Profiles.Save(profiles);
            }
            catch
            {
                foreach (var backup in backups)
                {
                    // Files that did not exist before the merge are deleted; the rest get their
                    // old text back.
                    if (backup.Value is null) File.Delete(backup.Key);
                    else DmxTimelineStore.Save(backup.Key, backup.Value);
                }
                throw;
            }
            // The count covers timelines written, not profiles added.
            return updates.Count;
        }
    }

    /// <summary>
    /// Removing Id and LastModifiedUtc makes two profiles compare equal when only their identity or
    /// timestamp differs.
    /// </summary>
    internal static string ProfileDefinition(DmxProfileDraft profile)
    {
        var node = JsonSerializer.SerializeToNode(profile)!.AsObject();
        node.Remove("Id"); node.Remove("LastModifiedUtc");
        return node.ToJsonString();
    }

    public static string Serialize(DmxLibrarySnapshot snapshot)
    { Validate(snapshot); return JsonSerializer.Serialize(snapshot); }
    public static DmxLibrarySnapshot Deserialize(string json)
    { var s = JsonSerializer.Deserialize<DmxLibrarySnapshot>(json) ?? throw new InvalidDataException(DesktopText.Get("UI_Empty_DMX_library_4e361efb")); Validate(s); return s; }

    public static void ExportArchive(string path, DmxLibrarySnapshot snapshot)
    {
        var libraryJson = Serialize(snapshot);
        // A random suffix keeps concurrent exports to the same destination from sharing a
        // temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Create a complete archive beside the destination, then commit it.
            // A process crash can leave only a temp file, never a partial backup.
            using (var zip = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                using (var entry = new StreamWriter(zip.CreateEntry("dmx/library.json").Open())) entry.Write(libraryJson);
                // The manifest records the snapshot's timeline and profile counts and local times.
                using (var manifestEntry = new StreamWriter(zip.CreateEntry("manifest.json").Open())) manifestEntry.Write(JsonSerializer.Serialize(new SboardManifest { FormatVersion = "1", CreatedAt = DateTime.Now, LastModifiedAt = DateTime.Now, TimelineCount = snapshot.Timelines.Count, DmxProfileCount = snapshot.Profiles.Count }));
            }
            // File.Replace swaps in the new archive over an existing one without keeping a backup;
            // otherwise the file is moved into place.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally
        {
            // Runs only when the commit did not happen, removing the leftover temporary archive.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    public static DmxLibrarySnapshot ReadArchive(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // Only the library entry is read; an archive without it is rejected, and Deserialize
        // validates what it holds.
        using var reader = new StreamReader((zip.GetEntry("dmx/library.json") ?? throw new InvalidDataException(DesktopText.Get("UI_This_backup_contains_no_DMX_30f89176"))).Open());
        return Deserialize(reader.ReadToEnd());
    }
}
