/*
 * Turns stored playlist group settings into a plain group list, merges that list three ways
 * between a baseline, local and remote copy, and writes a chosen list back while keeping each
 * group's local selection flag. PlaylistGroupStore keeps the settings as indented JSON in one file
 * per account and validates them on both read and save. Capture, Fingerprint and Apply all begin
 * with Read, so that file is the state they share.
 */
using System.IO;
using System.Text.Json;
namespace SoundBoard.App.Services;
public sealed record CloudPlaylistGroup(Guid Id, string Name, HashSet<Guid> PlaylistIds);
public static class CloudPlaylistGroups
{
    public static List<CloudPlaylistGroup> Export(PlaylistGroupSettings settings) =>
        settings.Groups.Select(g => new CloudPlaylistGroup(g.Id, g.Name, new HashSet<Guid>(g.PlaylistIds))).ToList();

    /// <summary>
    /// Two nulls count as equal. Id is not compared because Merge only passes groups found under
    /// the same Id.
    /// </summary>
    private static bool Same(CloudPlaylistGroup? a, CloudPlaylistGroup? b)
    {
        if (a == null) return b == null;
        return b != null && a.Name == b.Name && a.PlaylistIds.SetEquals(b.PlaylistIds);
    }

    public static List<CloudPlaylistGroup> Merge(IReadOnlyList<CloudPlaylistGroup>? baseline, IReadOnlyList<CloudPlaylistGroup> local, IReadOnlyList<CloudPlaylistGroup>? remote)
    {
        Validate(local); if (baseline != null) Validate(baseline); if (remote != null) Validate(remote);
        // With no remote list, the baseline stands in for it. Every group then matches the
        // baseline, so the result is the local list unchanged.
        remote ??= baseline ?? Array.Empty<CloudPlaylistGroup>();
        Dictionary<Guid, CloudPlaylistGroup> b = (baseline ?? Array.Empty<CloudPlaylistGroup>()).ToDictionary(g => g.Id);
        Dictionary<Guid, CloudPlaylistGroup> l = local.ToDictionary(g => g.Id), r = remote.ToDictionary(g => g.Id);
        var result = new List<CloudPlaylistGroup>();
        // Output order is remote groups first, then local-only groups, then baseline-only groups.
        foreach (Guid id in remote.Select(g => g.Id).Concat(local.Select(g => g.Id)).Concat(b.Keys).Distinct())
        {
            b.TryGetValue(id, out var bg); l.TryGetValue(id, out var lg); r.TryGetValue(id, out var rg);
            // If remote has not changed since the baseline, the local copy wins, and a null local
            // copy drops the group. Otherwise remote wins. Example: baseline "A", local "B",
            // remote "A" gives "B". With remote "C" instead, the result is "C".
            var g = Same(bg, rg) ? lg : rg; if (g != null) result.Add(g with { PlaylistIds = new HashSet<Guid>(g.PlaylistIds) });
        }
        return result;
    }

    public static void Validate(IEnumerable<CloudPlaylistGroup> groups)
    {
        var ids = new HashSet<Guid>();
        foreach (var g in groups)
        {
            // Throws on a null group, an empty or repeated Id, a blank name, a name over 100
            // characters, or a null member set.
            if (g == null || g.Id == Guid.Empty || !ids.Add(g.Id) || string.IsNullOrWhiteSpace(g.Name) || g.Name.Length > 100 || g.PlaylistIds == null)
                throw new InvalidDataException("Invalid playlist groups.");
        }
    }

    public static PlaylistGroupSettings Apply(PlaylistGroupSettings local, IReadOnlyList<CloudPlaylistGroup> groups)
    {
        Validate(groups);
        // Groups are matched by Id to keep their selection. Groups new to this machine start
        // unselected.
        var selected = local.Groups.Where(g => g.Selected).Select(g => g.Id).ToHashSet();
        return new PlaylistGroupSettings
        {
            All = local.All,
            Ungrouped = local.Ungrouped,
            Groups = groups.Select(g => new PlaylistGroup { Id = g.Id, Name = g.Name, PlaylistIds = new HashSet<Guid>(g.PlaylistIds), Selected = selected.Contains(g.Id) }).ToList()
        };
    }
}
public sealed class PlaylistGroupStore(string path)
{
    public string PathName { get; } = path;
    public static PlaylistGroupStore ForAccount(string root, string server, string user) => new(Path.Combine(root, "playlist-groups", AccountLibraryStore.Scope(server, user) + ".json"));
    public PlaylistGroupSettings Read()
    {
        if (!File.Exists(PathName)) return new();
        var settings = JsonSerializer.Deserialize<PlaylistGroupSettings>(File.ReadAllText(PathName)) ?? throw new InvalidDataException("Invalid playlist groups.");
        // Checked before Export so that a malformed file throws InvalidDataException rather than
        // failing inside Export.
        if (settings.Groups == null || settings.Groups.Any(g => g == null || g.PlaylistIds == null)) throw new InvalidDataException("Invalid playlist groups.");
        CloudPlaylistGroups.Validate(CloudPlaylistGroups.Export(settings));
        return settings;
    }
    public void Save(PlaylistGroupSettings value)
    {
        CloudPlaylistGroups.Validate(CloudPlaylistGroups.Export(value));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(PathName))!);
        DmxTimelineStore.Save(PathName, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
    }
    public List<CloudPlaylistGroup> Capture() => CloudPlaylistGroups.Export(Read());
    /// <summary>
    /// Groups and member ids are sorted, so the same content always produces the same string
    /// whatever order it was stored in.
    /// </summary>
    public string Fingerprint() => JsonSerializer.Serialize(Capture().OrderBy(g => g.Id).Select(g => new { g.Id, g.Name, PlaylistIds = g.PlaylistIds.OrderBy(id => id) }));
    public void Apply(IReadOnlyList<CloudPlaylistGroup> groups) => Save(CloudPlaylistGroups.Apply(Read(), groups));
}
