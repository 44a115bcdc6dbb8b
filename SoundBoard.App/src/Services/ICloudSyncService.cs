/*
 * Declares the cloud-sync enums and the sync service contract. The enums name the kind of entity
 * being synced, the answer to a local-versus-remote conflict, and the choice for a conflicting DMX
 * timeline. The service updates the workstation record, reads sync status, uploads a set of
 * playlists as a library backup, and downloads the latest library. Every call accepts a
 * cancellation token, and both transfers can report progress.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services
{
    public enum CloudSyncEntityKind
    {
        Playlist,
        Button,
        Timeline,
        FixtureProfile
    }

    public enum CloudSyncChoice
    {
        Local,
        Remote,
        KeepBoth,
        Cancel,
        RemoveLink,
        RestoreCommon
    }

    public enum DmxTimelineConflictChoice
    {
        KeepCurrent,
        Overwrite
    }
}

namespace SoundBoard.App.Services.Interfaces
{
    public interface ICloudSyncService
    {
        Task UpdateWorkstationAsync(CancellationToken cancellationToken = default);
        Task<CloudSyncStatus> GetStatusAsync(CancellationToken cancellationToken = default);
        Task<CloudBackupResult> UploadLibraryAsync(
            IEnumerable<Playlist> playlists,
            IProgress<SboardProgress>? progress = null,
            CancellationToken cancellationToken = default);
        Task<CloudRestoreResult> DownloadLatestLibraryAsync(
            IProgress<SboardProgress>? progress = null,
            CancellationToken cancellationToken = default);
    }
}
