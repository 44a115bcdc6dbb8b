/*
 * Commits an incoming sync library to local files behind a recovery journal. Apply first replays
 * any leftover journal, then records the current playlists text, DMX capture and shared DMX state
 * in the journal before replacing DMX, shared DMX and playlists. The journal is deleted only after
 * all of these writes succeed. If a write fails, or after an interrupted run on the next call,
 * Recover restores the journalled state and removes the journal.
 */
using System.IO;
using System.Text.Json;
using SoundBoard.App.Models;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

public static class CloudSyncLocalCommit
{
    public static void Apply(string playlistsPath, string root, CloudSyncLibrary incoming)
    {
        Recover(playlistsPath);
        var dmx = new DmxLibraryService(root);
        var recovery = new Recovery(root, File.Exists(playlistsPath) ? File.ReadAllText(playlistsPath) : null,
            dmx.Capture(), SharedDmxStateStore.Load(root));
        DmxTimelineStore.Save(playlistsPath + ".sync-recovery.json", JsonSerializer.Serialize(recovery));
        try
        {
            dmx.ReplaceForSync(incoming.Dmx);
            if (incoming.SharedDmx is not null)
                SharedDmxStateStore.Save(root, incoming.SharedDmx);
            DmxTimelineStore.Save(playlistsPath, JsonSerializer.Serialize(incoming.Playlists, Helpers.JsonConfig.JsonOptions));
            File.Delete(playlistsPath + ".sync-recovery.json");
        }
        catch
        {
            // Rolls back to the state just journalled, then rethrows the original exception.
            Recover(playlistsPath);
            throw;
        }
    }

    public static void Recover(string playlistsPath)
    {
        var journal = playlistsPath + ".sync-recovery.json";
        if (!File.Exists(journal)) return;
        var recovery = JsonSerializer.Deserialize<Recovery>(File.ReadAllText(journal))
            ?? throw new InvalidDataException(DesktopText.Get("UI_Invalid_sync_recovery_journal_75aebc40"));
        new DmxLibraryService(recovery.Root).ReplaceForSync(recovery.Dmx);
        if (recovery.SharedDmx is not null)
            SharedDmxStateStore.Save(recovery.Root, recovery.SharedDmx);
        // A null text means no playlists file existed before the sync, so the file is deleted
        // rather than written.
        if (recovery.PlaylistsJson is null) File.Delete(playlistsPath);
        else DmxTimelineStore.Save(playlistsPath, recovery.PlaylistsJson);
        File.Delete(journal);
    }

    private sealed record Recovery(string Root, string? PlaylistsJson, DmxLibrarySnapshot Dmx,
        List<SharedDmxState>? SharedDmx = null);
}
