/*
 * Turns received shared playlists and their DMX dependencies into local state. ConvertPlaylist
 * either drops a shared copy (Remote) or detaches it into an independent local copy with fresh ids
 * (Local). PreserveDependencies gives fresh ids to the fixture profiles and timelines the caller
 * lists, skipping received ones, and then rewires local references to them. Both methods record
 * every replaced id in the retired set.
 */
using SoundBoard.App.Models;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

public static class SharedCopyConversion
{
    public static void ConvertPlaylist(List<Playlist> playlists, Playlist copy, CloudSyncChoice choice, HashSet<CloudSyncEntityKey> retired)
    {
        // Any other choice aborts by throwing OperationCanceledException before anything is
        // changed.
        if (choice is not (CloudSyncChoice.Remote or CloudSyncChoice.Local)) throw new OperationCanceledException();
        var originalId = copy.Id;
        // Old ids are retired before the Remote branch returns, so both choices retire them.
        retired.Add(new(CloudSyncEntityKind.Playlist, originalId));
        foreach (var button in copy.Buttons) retired.Add(new(CloudSyncEntityKind.Button, button.Id));
        if (choice == CloudSyncChoice.Remote) { playlists.Remove(copy); return; }
        // Clearing Sharing and Provenance makes the copy a plain local playlist.
        copy.Id = Guid.NewGuid(); copy.Sharing = null; copy.Provenance = null;
        copy.Name += DesktopText.Get("Sharing_LocalCopySuffix");
        foreach (var button in copy.Buttons) button.Id = Guid.NewGuid();
        // ButtonIds is rebuilt from the new button ids, in the same order as Buttons.
        copy.ButtonIds = copy.Buttons.Select(b => b.Id).ToList();
        // Buttons in unshared playlists that pointed at the original id are redirected to the
        // copy.
        foreach (var dependent in playlists.Where(p => p.Sharing is null).SelectMany(p => p.Buttons))
            if (dependent.TargetPlaylistId == originalId) dependent.TargetPlaylistId = copy.Id;
    }

    public static DmxLibrarySnapshot PreserveDependencies(List<Playlist> playlists, DmxLibrarySnapshot library, HashSet<Guid> timelineIds, HashSet<Guid> profileIds, HashSet<CloudSyncEntityKey> retired, IReadOnlyList<SharedDmxState> states)
    {
        var timelines = library.Timelines.ToList();
        var receivedTimelines = states.Where(s => s.Kind == "timeline").Select(s => s.Id).ToHashSet();
        receivedTimelines.UnionWith(playlists.Where(p => p.Sharing is not null).SelectMany(p => p.Sharing!.TimelineIds));
        // A profile is copied only when its id was requested and states does not track it as a
        // received shared profile.
        foreach (var profile in library.Profiles.Where(p => profileIds.Contains(p.Id) && !states.Any(s => s.Kind == "profile" && s.Id == p.Id)))
        {
            retired.Add(new(CloudSyncEntityKind.FixtureProfile, profile.Id));
            var oldName = profile.Name;
            profile.Id = Guid.NewGuid();
            // The name gets the localized suffix plus the first 8 hex characters of the new id,
            // for example "Lights" becomes "Lights<suffix> 1a2b3c4d". Tracks refer to profiles by
            // name, so matching tracks in non-received timelines are renamed to keep the link.
            profile.Name = oldName + DesktopText.Get("Sharing_LocalCopySuffix") + " " + profile.Id.ToString("N")[..8];
            foreach (var track in timelines.Where(t => !receivedTimelines.Contains(t.Id)).SelectMany(t => t.Timeline.Tracks))
                if (!track.IsGroup && track.ProfileName == oldName) track.ProfileName = profile.Name;
        }
        for (var i = 0; i < timelines.Count; i++)
        {
            var timeline = timelines[i];
            if (!timelineIds.Contains(timeline.Id) || receivedTimelines.Contains(timeline.Id)) continue;
            retired.Add(new(CloudSyncEntityKind.Timeline, timeline.Id));
            // The with expression creates a new timeline record carrying the new Id and stores it
            // at the same index.
            var copyId = Guid.NewGuid(); timelines[i] = timeline with { Id = copyId };
            foreach (var button in playlists.Where(p => p.Sharing is null).SelectMany(p => p.Buttons))
                if (button.DmxTimelineId == timeline.Id) button.DmxTimelineId = copyId;
        }
        // Profile changes are made in place on the library's objects, but the new timelines exist
        // only in the returned snapshot.
        return library with { Timelines = timelines };
    }
}
