/*
 * Keeps the playlist-view filter, meaning named groups of playlist ids plus the All and Ungrouped
 * switches, in a local JSON store held in static state. Current loads lazily and caches the
 * settings, Reload drops the cache and raises Changed, and Save writes through the store and
 * replaces the cache. Configure switches to a per-account store, first copying the legacy file
 * once when the account store has none.
 */
using System.IO;
using System.Text.Json;

namespace SoundBoard.App.Services;

/// <summary>A local-only playlist view container.</summary>
public sealed class PlaylistGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool Selected { get; set; }
    public HashSet<Guid> PlaylistIds { get; set; } = [];
}

/// <summary>Saved playlist-view filter.</summary>
public sealed class PlaylistGroupSettings
{
    public bool All { get; set; } = true;
    public bool Ungrouped { get; set; }
    public List<PlaylistGroup> Groups { get; set; } = [];
    /// <summary>
    /// With All set, every id passes; otherwise an id passes if it belongs to any selected group,
    /// or if Ungrouped is set and no group, selected or not, contains it.
    /// </summary>
    public bool Includes(Guid id) => All || Groups.Any(g => g.Selected && g.PlaylistIds.Contains(id))
        || (Ungrouped && !Groups.Any(g => g.PlaylistIds.Contains(id)));
}

/// <summary>Keeps local playlist organization outside shared profiles.</summary>
public static class LocalPlaylistGroups
{
    /// <summary>
    /// Legacy per-machine file, used until Configure selects an account store and kept as the
    /// migration source.
    /// </summary>
    private static readonly string PathName = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoundBoard", "playlist-groups.local.json");
    private static PlaylistGroupStore _store = new(PathName);
    private static PlaylistGroupSettings? _current;
    public static void Configure(string? root, string? server, string? user)
    {
        var store = PlaylistGroupStore.ForAccount(root, server, user);
        // Reconfiguring to the same path does nothing, not even a reload.
        if (store.PathName == _store.PathName) return;
        // A marker next to the legacy file makes the migration run once; it records the target
        // path, and an existing account file is never overwritten.
        var marker = PathName + ".cloud-migrated";
        if (!File.Exists(marker) && File.Exists(PathName))
        {
            if (!File.Exists(store.PathName)) store.Save(new PlaylistGroupStore(PathName).Read());
            File.WriteAllText(marker, store.PathName);
        }
        _store = store;
        Reload();
    }
    public static void Reload()
    {
        LoadError = null;
        _current = null;
        // Forces an immediate load so LoadError is current before listeners are notified.
        _ = Current;
        Changed?.Invoke(null, EventArgs.Empty);
    }
    public static event EventHandler? Changed;
    public static PlaylistGroupSettings Current => _current ??= Load();
    public static string? LoadError { get; private set; }
    private static PlaylistGroupSettings Load()
    {
        try { return _store.Read(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // A failed read is recorded and replaced by default settings, which show everything.
            LoadError = ex.Message;
            return new PlaylistGroupSettings();
        }
    }
    /// <summary>Returns an editable copy while keeping live settings retryable.</summary>
    public static PlaylistGroupSettings Copy() => JsonSerializer.Deserialize<PlaylistGroupSettings>(JsonSerializer.Serialize(Current))!;
    public static void Save(PlaylistGroupSettings value)
    {
        // Refuses to save while the last load failed, so defaults shown after a bad read cannot
        // overwrite the stored file.
        if (LoadError != null) throw new IOException(LoadError);
        _store.Save(value);
        // The caller's instance becomes the live settings, so changes made to it afterwards show
        // through Current.
        _current = value;
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
