/*
 * Manages the main window's search tabs and checks sharing state before playlists, buttons and
 * lighting timelines are edited, moved, deleted or merged from an import. The search tab methods
 * keep _activeSearch, SearchTabs and _isSearchTabSelected in step, and each ends by calling
 * ApplyFilter. Most permission checks first restore owner access for the signed-in user, whose id
 * is parsed from AuthUserId as a Guid, and show a warning dialog when they refuse. The sharing
 * window opens modally and may start a cloud backup before invitations are refreshed.
 */
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SoundBoard.Auth;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.Views;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace SoundBoard.App.ViewModels
{
    public partial class MainWindowViewModel : BaseViewModel
    {
        /// <summary>
        /// Turning global search on creates a tab only if none is active, saves the search and
        /// marks the search tab selected. Turning it off removes the active tab. Either way the
        /// filter is reapplied.
        /// </summary>
        private void UpdateSearch() { if (IsGlobalSearch) { if (_activeSearch == null) { _activeSearch = new SearchTabViewModel(); SearchTabs.Add(_activeSearch); } SaveSearch(); _isSearchTabSelected = true; } else { if (_activeSearch != null) SearchTabs.Remove(_activeSearch); _activeSearch = null; _isSearchTabSelected = false; } ApplyFilter(); }
        /// <summary>
        /// A null tab falls back to the active search, then to the last tab, and with no tabs
        /// nothing happens. SaveSearch runs before _activeSearch is replaced so the outgoing tab
        /// keeps its state. The query goes through the backing field with a manual change
        /// notification, then tags and tag query are copied from the tab.
        /// </summary>
        private void SelectSearch(SearchTabViewModel tab) { tab ??= _activeSearch ?? SearchTabs.LastOrDefault(); if (tab == null) return; SaveSearch(); _activeSearch = tab; _searchQuery = tab.Query; OnPropertyChanged(nameof(SearchQuery)); SelectedTagFilters.Clear(); foreach (string tag in tab.Tags) SelectedTagFilters.Add(tag); TagFilterQuery = tab.TagQuery; _isSearchTabSelected = true; ApplyFilter(); }
        public ICommand NewSearchCommand => new RelayCommand(() => { var tab = new SearchTabViewModel(); SearchTabs.Add(tab); SelectSearch(tab); });
        /// <summary>
        /// A null button, or one in no playlist, passes null to ShowPlaylist.
        /// </summary>
        public ICommand OpenSearchPlaylistCommand => new RelayCommand<MediaButton>(button => ShowPlaylist(Playlists.FirstOrDefault(p => button != null && p.Buttons.Contains(button))));
        /// <summary>
        /// Closing the active tab selects the tab now at its index, clamped to the end. For
        /// example, closing index 2 of three tabs leaves two, so index min(2, 1) = 1 is selected.
        /// The earlier _isSearchTabSelected is restored because SelectSearch forces it to true. If
        /// no tabs remain, filters are cleared instead.
        /// </summary>
        public ICommand CloseSearchCommand => new RelayCommand<SearchTabViewModel>(tab => { if (tab != null && SearchTabs.Contains(tab)) { int index = SearchTabs.IndexOf(tab); SearchTabs.Remove(tab); tab.IsSelected = false; if (tab == _activeSearch) { var wasSearchSelected = _isSearchTabSelected; _activeSearch = null; if (SearchTabs.Count > 0) { SelectSearch(SearchTabs[Math.Min(index, SearchTabs.Count - 1)]); _isSearchTabSelected = wasSearchSelected; ApplyFilter(); } else ClearFilters(); } } });
        private void RestoreOwnedPlaylistAccess(Playlist playlist) { if (Guid.TryParse(AuthUserId, out var currentUserId)) PlaylistSharingState.RestoreOwnerAccess(playlist, currentUserId); }
        public bool AllowSharedPlaylistEdit(Playlist playlist)
        {
            RestoreOwnedPlaylistAccess(playlist);
            // A null playlist, an unshared one, or an active share that allows editing passes.
            if (playlist?.Sharing is null or { IsActive: true, CanEditPlaylist: true }) return true;
            DialogService.Warning(DesktopText.Get("Sharing_PlaylistReadOnly"), DesktopText.Get("Sharing_Title"));
            return false;
        }
        /// <summary>
        /// Each button must belong to some playlist, and each distinct owner is checked once. All
        /// stops at the first refusal, so at most one warning appears.
        /// </summary>
        private bool AllowSelectedButtonEdits(IEnumerable<MediaButton> buttons) { var owners = buttons.Select(b => Playlists.FirstOrDefault(p => p.Buttons.Contains(b))).ToList(); return owners.All(p => p != null) && owners.Distinct().All(AllowSharedPlaylistEdit); }
        /// <summary>
        /// A move passes only when neither the target nor any source playlist is shared. The edit
        /// checks run first and may show their own warning.
        /// </summary>
        private bool AllowSharedButtonMove(IEnumerable<MediaButton> buttons, Playlist target) { var selected = buttons.ToList(); if (!AllowSelectedButtonEdits(selected) || !AllowSharedPlaylistEdit(target)) return false; if (target.Sharing == null && selected.All(b => Playlists.First(p => p.Buttons.Contains(b)).Sharing == null)) return true; DialogService.Warning(DesktopText.Get("Sharing_MoveNotSupported"), DesktopText.Get("Sharing_Title")); return false; }
        private bool AllowImportedPlaylistMerge(IEnumerable<Playlist> imported)
        {
            // Stops at the first imported playlist whose matching local target is shared.
            foreach (var playlist in imported)
            {
                var target = SharedBackupRestore.FindTarget(Playlists, playlist);
                RestoreOwnedPlaylistAccess(target);
                if (target?.Sharing != null) { DialogService.Warning(DesktopText.Get("Sharing_ImportNotSupported"), DesktopText.Get("Sharing_Title")); return false; }
            }
            return true;
        }
        private void ExcludeReceivedBackupPlaylists(SboardImportResult result)
        {
            var userId = Guid.TryParse(AuthUserId, out var parsedUserId) ? parsedUserId : (Guid?)null;
            // The received ids stay null without a parseable user or when the service is not a
            // CloudSyncService.
            var receivedIds = userId.HasValue ? (_cloudSyncService as CloudSyncService)?.ReadPreviouslyReceivedPlaylistIds() : null;
            SharedBackupRestore.ExcludeReceivedPlaylists(result, Playlists, userId, receivedIds);
        }
        public bool AllowSharedTimelineEdit(Guid id, bool delete = false)
        {
            RestoreOwnedDmxAccess();
            // A timeline with its own lighting share is judged by that share alone, and deleting
            // it is always refused.
            var lightingShare = SharedDmxStateStore.Load(_mediaLibraryService.GetLibraryRoot()).FirstOrDefault(s => s.Kind == "timeline" && s.Id == id);
            if (lightingShare != null) { if (delete || !lightingShare.Active || !lightingShare.CanEdit) { DialogService.Warning(DesktopText.Get("Sharing_ResourceReadOnly"), DesktopText.Get("Sharing_Title")); return false; } return true; }
            var playlistShares = Playlists.Where(p => p.Sharing?.TimelineIds.Contains(id) == true).Select(p => p.Sharing).ToList();
            // Otherwise the edit passes if at least one referencing share is active and allows
            // both playlist and timeline edits. Deletion gets its own message, and timelines with
            // no share are unrestricted.
            if (playlistShares.Count > 0 && (delete || !playlistShares.Any(g => g.IsActive && g.CanEditPlaylist && g.CanEditTimelines))) { DialogService.Warning(DesktopText.Get(delete ? "Sharing_TimelineOwnerDelete" : "Sharing_TimelineReadOnly"), DesktopText.Get("Sharing_Title")); return false; }
            return true;
        }
        public void RestoreOwnedDmxAccess()
        {
            if (!Guid.TryParse(AuthUserId, out var currentUserId)) return;
            SharedDmxStateStore.RestoreOwnerAccess(_mediaLibraryService.GetLibraryRoot(), currentUserId);
            foreach (var playlist in Playlists) PlaylistSharingState.RestoreOwnerAccess(playlist, currentUserId);
        }
        /// <summary>
        /// An active share must be left rather than deleted.
        /// </summary>
        private bool AllowSharedPlaylistDelete(Playlist playlist) { RestoreOwnedPlaylistAccess(playlist); if (playlist.Sharing is not { IsActive: true }) return true; DialogService.Warning(DesktopText.Get("Sharing_PlaylistLeaveInstead"), DesktopText.Get("Sharing_Title")); return false; }
        /// <summary>
        /// These sets compare case-insensitively, so ".MP3" matches ".mp3".
        /// </summary>
        private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".flac", ".aac", ".wma", ".m4a", ".ogg" };
        private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".flv", ".webm" };
        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
        private string GetCurrentIdleImagePath()
        {
            // Falls back from the playing playlist to the playback-settings playlist, then to the
            // selected one.
            var playlist = GetPlaybackPlaylist() ?? _playbackSettingsPlaylist ?? SelectedPlaylist;
            return playlist?.IdleImagePath;
        }
        public ICommand ManagePlaylistSharingCommand => new AsyncRelayCommand<Playlist>(async playlist =>
        {
            await ShowCloudSharingAsync(playlist);
        });
        private async Task ShowCloudSharingAsync(Playlist playlist, string resourceKind = "playlist")
        {
            // Requires the concrete cloud service and a signed-in user.
            if (_cloudSyncService is not CloudSyncService service || !Guid.TryParse(AppSettings.AuthUserId, out var userId)) { DialogService.Warning(DesktopText.Get("Sharing_SignIn"), DesktopText.Get("Sharing_Title")); return; }
            IsAccountPanelOpen = false;
            var window = new PlaylistSharingWindow(service, userId, playlist, UpgradeCommand, resourceKind) { Owner = Application.Current.MainWindow };
            window.ShowDialog();
            // Backup runs only if the window asked for sync, the same user is still signed in and
            // the command can execute. Invitations refresh even if the backup throws.
            try { if (window.SyncRequested && Guid.TryParse(AppSettings.AuthUserId, out var syncedUserId) && syncedUserId == userId && CloudBackupCommand is IAsyncRelayCommand command && command.CanExecute(null)) await command.ExecuteAsync(null); }
            finally { await RefreshInvitationsAsync(); }
        }
        /// <summary>
        /// A button is sendable only when its file exists, it is not a placeholder or an image, and
        /// overlap is off.
        /// </summary>
        internal static bool IsSendableLocalFile(MediaButton button) => !string.IsNullOrEmpty(button.FilePath) && File.Exists(button.FilePath) && !button.IsPlaceholder && button.MediaType != MediaType.Image && !button.AllowOverlap;
        private sealed record DmxTrialChoice(MediaButton Button, string Label);
    }
}
