/*
 * Converts a playlist library and an optional DMX snapshot into flat, keyed JSON sync entities,
 * and rebuilds a checked library from such entities. Project serializes each playlist, button,
 * timeline and fixture profile separately, dropping runtime fields and read-only properties, and
 * rejects empty or repeated keys. Rebuild reverses this: it deserializes playlists, reattaches
 * buttons through their PlaylistId, assembles and validates a DMX snapshot, checks timeline and
 * playlist references, and returns everything sorted. Describe picks a display label for one
 * entity.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

public static class CloudSyncLibraryProjection
{
    /// <summary>
    /// Output order is each playlist followed by its buttons, then all timelines, then all fixture
    /// profiles.
    /// </summary>
    public static List<CloudSyncEntity> Project(IEnumerable<Playlist> playlists, DmxLibrarySnapshot? dmx)
    {
        var entities = new List<CloudSyncEntity>();
        foreach (var playlist in playlists)
        {
            var playlistData = Persisted(playlist);
            // Buttons travel as their own entities and Rebuild recomputes ButtonIds, so neither
            // goes into the playlist payload; CurrentIndex and Sharing are dropped as well.
            foreach (var excluded in new[] { "Buttons", "ButtonIds", "CurrentIndex", "Sharing" })
                playlistData.Remove(excluded);
            entities.Add(Entity(CloudSyncEntityKind.Playlist, playlist.Id, playlistData));
            foreach (var button in playlist.Buttons)
            {
                var buttonData = Persisted(button);
                // Playback state is not synced; Rebuild sets it back to false.
                buttonData.Remove("IsPlaying");
                entities.Add(Entity(CloudSyncEntityKind.Button, button.Id,
                    new JsonObject { ["PlaylistId"] = playlist.Id.ToString(), ["Button"] = buttonData }));
            }
        }
        if (dmx is not null)
        {
            // Validating first means an invalid DMX library throws before any entity is returned.
            DmxLibraryService.Validate(dmx);
            foreach (var timeline in dmx.Timelines)
            {
                entities.Add(Entity(CloudSyncEntityKind.Timeline, timeline.Id, JsonSerializer.SerializeToNode(
                    timeline with { Timeline = timeline.Timeline with { ReferenceVideoPath = timeline.Timeline.ReferenceVideoPath?.StartsWith("cloud://", StringComparison.OrdinalIgnoreCase) == true ? timeline.Timeline.ReferenceVideoPath : null } })!.AsObject()));
            }
            foreach (var profile in dmx.Profiles)
                entities.Add(Entity(CloudSyncEntityKind.FixtureProfile, profile.Id, JsonSerializer.SerializeToNode(profile)!.AsObject()));
        }
        // Keys compare kind and id together, so the same Guid under two different kinds passes,
        // while an empty Guid or a repeated kind-and-id pair throws.
        if (entities.Any(entity => entity.Key.Id == Guid.Empty)
            || entities.Select(entity => entity.Key).Distinct().Count() != entities.Count)
            throw new InvalidDataException(DesktopText.Get("UI_The_library_contains_duplicate_or_8d5012be"));

        return entities;
    }

    /// <summary>
    /// By default a playlist button that targets a playlist absent from source throws;
    /// allowExternalPlaylistLinks permits such links.
    /// </summary>
    public static CloudSyncLibrary Rebuild(IEnumerable<CloudSyncEntity> source, bool allowExternalPlaylistLinks = false)
    {
        var entities = source.ToList();
        if (entities.Select(entity => entity.Key).Distinct().Count() != entities.Count)
            throw new InvalidDataException(DesktopText.Get("UI_Duplicate_sync_identity_9501bfcd"));

        var playlists = entities.Where(entity => entity.Key.Kind == CloudSyncEntityKind.Playlist)
            .Select(entity => JsonSerializer.Deserialize<Playlist>(entity.Payload)!).ToDictionary(playlist => playlist.Id);
        // Buttons embedded in a playlist payload are discarded so that only button entities fill
        // the playlist.
        foreach (var playlist in playlists.Values) playlist.Buttons.Clear();
        foreach (var entity in entities.Where(entity => entity.Key.Kind == CloudSyncEntityKind.Button))
        {
            // GetProperty and GetGuid throw when PlaylistId is missing or is not a GUID string.
            var playlistId = entity.Payload.GetProperty("PlaylistId").GetGuid();
            if (!playlists.TryGetValue(playlistId, out var playlist))
                throw new InvalidDataException(DesktopText.Get("UI_A_selected_button_belongs_to_a5440311"));
            var button = JsonSerializer.Deserialize<MediaButton>(entity.Payload.GetProperty("Button"))!;
            // The payload's own Id must equal the entity key, otherwise the button could be stored
            // under a different identity.
            if (button.Id != entity.Key.Id) throw new InvalidDataException(DesktopText.Get("UI_Button_identity_mismatch_b35e0a4a"));
            button.IsPlaying = false;
            playlist.Buttons.Add(button);
        }
        var dmx = new DmxLibrarySnapshot(1,
            entities.Where(entity => entity.Key.Kind == CloudSyncEntityKind.Timeline)
                .Select(entity => JsonSerializer.Deserialize<DmxLibraryEntry>(entity.Payload)!).ToList(),
            entities.Where(entity => entity.Key.Kind == CloudSyncEntityKind.FixtureProfile)
                .Select(entity => JsonSerializer.Deserialize<DmxProfileDraft>(entity.Payload)!).ToList());
        // This repeats the DMX check done in Project, now on the reassembled snapshot.
        DmxLibraryService.Validate(dmx);
        // “Start without timeline” is intentionally represented by no timeline
        // on the button. A reference to a deleted timeline is not a valid intent
        // and must never be published as-is.
        var timelineIds = dmx.Timelines.Select(t => t.Id).ToHashSet();
        foreach (var playlist in playlists.Values)
        {
            // Sorting by SortOrder and then Id gives a fixed order; for example, two buttons that
            // both have SortOrder 0 are ordered by their Guids.
            playlist.Buttons = new System.Collections.ObjectModel.ObservableCollection<MediaButton>(
                playlist.Buttons.OrderBy(b => b.SortOrder).ThenBy(b => b.Id));
            // ButtonIds is rebuilt from the sorted buttons because Project left it out of the
            // payload.
            playlist.ButtonIds = playlist.Buttons.Select(b => b.Id).ToList();
            foreach (var button in playlist.Buttons)
            {
                if (button.DmxTimelineId is { } timelineId && !timelineIds.Contains(timelineId))
                    throw new InvalidDataException(DesktopText.Format("UI_0_refers_to_a_deleted_ab8a265d", button.Label));
                // The cloud sidebar contains only cloud playlists. A local
                // playlist link must fail whole-library validation instead of
                // becoming a click on a hidden playlist in the other view.
                if (!allowExternalPlaylistLinks && button.ButtonType == MediaButtonType.PlaylistButton
                    && button.TargetPlaylistId is { } target && !playlists.ContainsKey(target))
                    throw new InvalidDataException(DesktopText.Format("UI_0_refers_to_a_deleted_db548690", button.Label));
            }
        }
        // Playlists use the same SortOrder-then-Id ordering as buttons.
        return new CloudSyncLibrary(playlists.Values.OrderBy(playlist => playlist.SortOrder).ThenBy(playlist => playlist.Id).ToList(), dmx);
    }

    /// <summary>
    /// A null entity stands for the side where the item is absent. Buttons and timelines are read
    /// from their nested object; Label is preferred, then Name, then the key Id as text.
    /// </summary>
    public static string Describe(CloudSyncEntity? entity)
    {
        if (entity is null) return DesktopText.Get("UI_Deleted_not_present_8eab944e");
        var payload = entity.Payload;
        if (entity.Key.Kind == CloudSyncEntityKind.Button) payload = payload.GetProperty("Button");
        if (entity.Key.Kind == CloudSyncEntityKind.Timeline) payload = payload.GetProperty("Timeline");
        return (payload.TryGetProperty("Label", out var label) ? label.GetString() :
            payload.TryGetProperty("Name", out var name) ? name.GetString() : null) ?? entity.Key.Id.ToString();
    }

    /// <summary>
    /// Serializes by the static type T, then removes the JSON property for every read-only CLR
    /// property of T, matched by its CLR name.
    /// </summary>
    private static JsonObject Persisted<T>(T value)
    {
        var data = JsonSerializer.SerializeToNode(value)!.AsObject();
        foreach (var property in typeof(T).GetProperties().Where(property => !property.CanWrite)) data.Remove(property.Name);
        return data;
    }

    /// <summary>
    /// The object is turned into a JsonElement so the entity holds a fixed payload value.
    /// </summary>
    private static CloudSyncEntity Entity(CloudSyncEntityKind kind, Guid id, JsonObject data)
        => new(new CloudSyncEntityKey(kind, id), JsonSerializer.SerializeToElement(data));
}
