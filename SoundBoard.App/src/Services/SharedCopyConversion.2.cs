using SoundBoard.App.Models;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

public static class SharedCopyConversion
{
    /// <summary>
    /// Only Local or Remote proceed; any other choice cancels. Both record the cloud ids as retired
    /// before anything changes, so sync stops tracking them.
    /// </summary>
    public static void ConvertPlaylist(List<Playlist> playlists, Playlist copy, CloudSyncChoice choice,
        HashSet<CloudSyncEntityKey> retired)
    {
        if (choice
            is not CloudSyncChoice.Local
            and not CloudSyncChoice.Remote)
            throw new OperationCanceledException();
        var cloudId = copy.Id;
        retired.Add(new(CloudSyncEntityKind.Playlist, cloudId));
        foreach (var button in copy.Buttons)
            retired.Add(new(CloudSyncEntityKind.Button, button.Id));
        if (choice == CloudSyncChoice.Remote)
        {
            playlists.Remove(copy);
            return;
        }
        // Local keeps the content under fresh ids, detached from sharing, with a suffix on the
        // name.
        copy.Id = Guid.NewGuid();
        copy.Sharing = null;
        copy.Provenance = null;
        copy.Name += DesktopText.Get("Sharing_LocalCopySuffix");
        foreach (var button in copy.Buttons)
            button.Id = Guid.NewGuid();
        // Kept in step with the new button ids so the order list does not point at retired ones.
        copy.ButtonIds = copy.Buttons.Select(b => b.Id).ToList();
        // Only unshared playlists are repointed to the copy; received playlists keep the cloud id.
        foreach (var button in playlists.Where(p => p.Sharing is null).SelectMany(p => p.Buttons))
            if (button.TargetPlaylistId == cloudId)
                button.TargetPlaylistId = copy.Id;
    }

    /// <summary>
    /// Turns selected profiles and timelines into local copies with new ids, unless they were
    /// received from someone else, and rewires local references to them.
    /// </summary>
    public static DmxLibrarySnapshot PreserveDependencies(
        List<Playlist> playlists, DmxLibrarySnapshot library,
        HashSet<Guid> timelineIds, HashSet<Guid> profileIds,
        HashSet<CloudSyncEntityKey> retired,
        IReadOnlyList<SharedDmxState> states)
    {
        var timelines = library.Timelines.ToList();
        var receivedTimelines = states
            .Where(s => s.Kind == "timeline").Select(s => s.Id).ToHashSet();
        receivedTimelines.UnionWith(playlists.Where(p => p.Sharing is not null)
            .SelectMany(p => p.Sharing!.TimelineIds));
        var profiles = library.Profiles
            .Where(p => profileIds.Contains(p.Id) && !states.Any(s =>
                s.Kind == "profile" && s.Id == p.Id)).ToList();
        foreach (var profile in profiles)
        {
            retired.Add(new(CloudSyncEntityKind.FixtureProfile, profile.Id));
            var name = profile.Name;
            profile.Id = Guid.NewGuid();
            // The eight-character id fragment keeps two copies of the same profile distinct by
            // name, since tracks refer to profiles by name.
            profile.Name = name + DesktopText.Get("Sharing_LocalCopySuffix") + " " +
                profile.Id.ToString("N")[..8];
            // Received timelines keep the old profile name, because their content belongs to
            // another owner.
            foreach (var track in timelines.Where(t => !receivedTimelines.Contains(t.Id))
                .SelectMany(t => t.Timeline.Tracks))
                if (!track.IsGroup && track.ProfileName == name)
                    track.ProfileName = profile.Name;
        }
        for (var i = 0; i < timelines.Count; i++)
        {
            var timeline = timelines[i];
            if (!timelineIds.Contains(timeline.Id) || receivedTimelines.Contains(timeline.Id)) continue;
            retired.Add(new(CloudSyncEntityKind.Timeline, timeline.Id));
            var copyId = Guid.NewGuid();
            // Timelines are records, so the copy replaces the entry in the list and the library
            // snapshot is rebuilt.
            timelines[i] = timeline with { Id = copyId };
            foreach (var button in playlists.Where(p => p.Sharing is null).SelectMany(p => p.Buttons))
                if (button.DmxTimelineId == timeline.Id)
                    button.DmxTimelineId = copyId;
        }
        return library with { Timelines = timelines };
    }
}
