/*
 * Gatekeeps edits and deletes of shared playlists, timelines and DMX states, and runs the cloud
 * sharing dialog. Each permission check first restores the signed-in user's owner access, then
 * reads the shared DMX state store or the playlists' Sharing data, and shows a warning whenever it
 * refuses. The sharing dialog runs a cloud backup between reopenings when asked. Case-insensitive
 * extension sets and a playback-media predicate classify media files.
 */
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;

namespace SoundBoard.App.ViewModels
{
    public partial class MainWindowViewModel : BaseViewModel
    {
        private void ExcludeReceivedBackupPlaylists(SboardImportResult result)
        {
            // A missing or malformed user id leaves both values null, so the restore helper gets
            // no received-id set.
            var userId = Guid.TryParse(AuthUserId, out var userGuid) ? userGuid : (Guid?)null;
            var received = userId.HasValue && _cloudSyncService is CloudSyncService cloud
                ? cloud.ReadPreviouslyReceivedPlaylistIds()
                : null;
            SharedBackupRestore.ExcludeReceivedPlaylists(result, Playlists, userId, received);
        }

        public bool AllowSharedTimelineEdit(Guid id, bool delete = false)
        {
            RestoreOwnedDmxAccess();
            var dmx = SharedDmxStateStore.Load(_mediaLibraryService.GetLibraryRoot()).FirstOrDefault(s => s.Kind == "timeline" && s.Id == id);
            if (dmx != null)
            {
                // A DMX state record takes precedence over playlist sharing; deletion is always
                // refused here, and editing needs an active state with edit rights.
                if (!delete && dmx.Active && dmx.CanEdit)
                    return true;
                DialogService.Warning(DesktopText.Get("Sharing_ResourceReadOnly"), DesktopText.Get("Sharing_Title"));
                return false;
            }

            var owners = Playlists
                .Where(p => p.Sharing?.TimelineIds.Contains(id) == true)
                .Select(p => p.Sharing)
                .ToList();
            // Parsed as Count == 0 || (!delete && Any(...)): a timeline listed by no playlist is
            // freely editable or deletable, while one listed by any playlist can never be deleted
            // here. Example: delete=false with two sharings, only one active with both edit flags,
            // returns true.
            if (owners.Count == 0 || !delete && owners.Any(g => g.IsActive && g.CanEditPlaylist && g.CanEditTimelines))
                return true;
            DialogService.Warning(DesktopText.Get(delete ? "Sharing_TimelineOwnerDelete" : "Sharing_TimelineReadOnly"), DesktopText.Get("Sharing_Title"));
            return false;
        }

        public void RestoreOwnedDmxAccess()
        {
            // Without a parsable user id nothing is restored, so later checks see the stored
            // rights unchanged.
            if (!Guid.TryParse(AuthUserId, out var userId)) return;
            SharedDmxStateStore.RestoreOwnerAccess(_mediaLibraryService.GetLibraryRoot(), userId);
            foreach (var playlist in Playlists)
                PlaylistSharingState.RestoreOwnerAccess(playlist, userId);
        }

        private bool AllowSharedPlaylistDelete(Playlist playlist)
        {
            RestoreOwnedPlaylistAccess(playlist);
            // A null or inactive Sharing allows deletion; an active one sends the user to leave
            // the share instead.
            if (playlist.Sharing is not { IsActive: true }) return true;
            DialogService.Warning(DesktopText.Get("Sharing_PlaylistLeaveInstead"), DesktopText.Get("Sharing_Title"));
            return false;
        }

        public ICommand ManagePlaylistSharingCommand => new AsyncRelayCommand<Playlist>(p => ShowCloudSharingAsync(p));

        private async Task ShowCloudSharingAsync(Playlist playlist, string resourceKind = "playlist")
        {
            // Sharing needs the concrete cloud service and a signed-in user id.
            if (_cloudSyncService is not CloudSyncService cloud || !Guid.TryParse(AppSettings.AuthUserId, out var user))
            {
                DialogService.Warning(DesktopText.Get("Sharing_SignIn"), DesktopText.Get("Sharing_Title"));
                return;
            }

            IsAccountPanelOpen = false;
            PlaylistSharingWindow window;
            do
            {
                window = new PlaylistSharingWindow(cloud, user, playlist, UpgradeCommand, resourceKind) { Owner = Application.Current.MainWindow };
                window.ShowDialog();
                // Closing the window without a sync request ends the loop; otherwise the selected
                // resource kind carries into the next window after the backup runs.
                if (!window.SyncRequested) break;
                resourceKind = window.SelectedResourceKind;
                if (CloudBackupCommand is IAsyncRelayCommand sync && sync.CanExecute(null))
                    await sync.ExecuteAsync(null);
            } while (Guid.TryParse(AppSettings.AuthUserId, out var current) && current == user);

            // Invitations refresh without being awaited, after the last window closes.
            _ = RefreshInvitationsAsync();
        }

        private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".mp3", ".wav", ".flac", ".aac", ".wma", ".m4a", ".ogg" };
        private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".flv", ".webm" };
        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
        /// <summary>
        /// True only for an existing, non-placeholder, non-image file whose button does not allow
        /// overlap.
        /// </summary>
        internal static bool RequiresPlaybackMedia(MediaButton button) =>
            !string.IsNullOrEmpty(button.FilePath) && File.Exists(button.FilePath)
            && !button.IsPlaceholder && button.MediaType != MediaType.Image && !button.AllowOverlap;

        private sealed record DmxTrialChoice(MediaButton Button, string Label);
    }
}
