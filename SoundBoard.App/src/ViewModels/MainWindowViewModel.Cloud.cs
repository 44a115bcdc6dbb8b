/*
 * Cloud work of the main view model. Sync, restore, revision restore and notifications first pass
 * SignedInCloud, which needs a CloudSyncService and a signed-in user. They then run inside
 * RunCloudAsync, which allows one job at a time under the busy overlay and turns failures into a
 * toast or a dialog. Sync and restore receive two callbacks: EnsureLibraryUnchanged, which cancels
 * when the playlists changed while the job ran, and ApplyCloudLibraryAsync, which commits the
 * received library to disk and reloads the playlists from it. Invitations and shared-DMX badges
 * are read again after each job.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Views;
using SoundBoard.Auth;

namespace SoundBoard.App.ViewModels;

/// <summary>
/// The cloud entry points: sync (the back-up and sync menu items), restore of the latest or a chosen
/// revision, invitations, the workstation name and the deletion journal.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// Set for the whole of RunCloudAsync; a job started meanwhile returns at once without running.
    /// </summary>
    private bool _manualCloudSyncInProgress;

    /// <summary>Invitations waiting for this user's answer (NotificationsWindow lists them).</summary>
    public ObservableCollection<PlaylistShareResponse> PendingInvitations { get; } = [];
    /// <summary>DMX timelines and profiles of this user that are shared with someone.</summary>
    public HashSet<(string Kind, Guid Id)> SharedDmxBadges { get; } = [];

    public IAsyncRelayCommand CloudBackupCommand => field ??= new AsyncRelayCommand(SyncWithCloudAsync);
    /// <summary>
    /// Asks for confirmation first. The two nulls give the restore no revision id and no expected
    /// snapshot id.
    /// </summary>
    public IAsyncRelayCommand CloudRestoreCommand => field ??= new AsyncRelayCommand(() =>
        DialogService.Show(DesktopText.Get("Cloud_RestoreConfirm"), DesktopText.Get("Cloud_Title"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes
            ? RestoreFromCloudAsync(null, null) : Task.CompletedTask);
    public IAsyncRelayCommand CloudRevisionsCommand => field ??= new AsyncRelayCommand(ShowCloudRevisionsAsync);
    public IAsyncRelayCommand OpenNotificationsCommand => field ??= new AsyncRelayCommand(OpenNotificationsAsync);

    /// <summary>Start-up work: the library root is marked as this account's, and invitations are read.</summary>
    private void InitializeCloud()
    {
        // A guest has no user id, so no library root is activated for an account.
        if (!string.IsNullOrWhiteSpace(AuthUserId))
            AccountLibraryStore.Activate(_mediaLibraryService.GetLibraryRoot(), AppSettings.AuthApiBaseUrl, AuthUserId);
        _ = RefreshInvitationsAsync();
    }

    /// <summary>Journals deleted cloud items of the signed-in account; a journal that cannot be written stops the deletion.</summary>
    private bool RecordCloudDeletions(IReadOnlyCollection<CloudSyncEntityKey> keys)
    {
        // Without a signed-in user there is nothing to journal, and the deletion may go ahead.
        if (string.IsNullOrWhiteSpace(AuthUserId)) return true;
        try
        {
            CloudDeletionJournal.ForAccount(_mediaLibraryService.GetLibraryRoot(), AppSettings.AuthApiBaseUrl, AuthUserId).Record(keys);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // Only the listed I/O, access and data errors become a warning and a refusal; any
            // other exception propagates.
            DialogService.Warning(ex.Message, DesktopText.Get("Cloud_Title"));
            return false;
        }
    }

    private CloudSyncService? SignedInCloud()
    {
        if (_cloudSyncService is CloudSyncService service && !string.IsNullOrWhiteSpace(AuthUserId)) return service;
        DialogService.Warning(DesktopText.Get("Sharing_SignIn"), DesktopText.Get("Cloud_Title"));
        return null;
    }

    private Task SyncWithCloudAsync()
    {
        if (SignedInCloud() is not { } service) return Task.CompletedTask;
        // The library root is marked as this account's before every sync, not only at start-up.
        AccountLibraryStore.Activate(_mediaLibraryService.GetLibraryRoot(), AppSettings.AuthApiBaseUrl, AuthUserId!);
        // One conflict session spans the whole sync and is passed to every conflict prompt.
        var session = new CloudSyncConflictSession();
        // Each conflict is asked on the UI thread in a modal window, and the answer is wrapped as
        // a completed task. The snapshot for the unchanged-library check is taken here, before the
        // job starts.
        return RunCloudAsync(progress => service.SyncAsync(Playlists.ToList(),
            conflict => Task.FromResult(Application.Current.Dispatcher.Invoke(() => CloudSyncConflictWindow.Ask(conflict, session, Application.Current.MainWindow))),
            EnsureLibraryUnchanged(), ApplyCloudLibraryAsync, progress, CancellationToken.None));
    }

    private Task RestoreFromCloudAsync(string? revisionId, string? expectedSnapshotId)
        => SignedInCloud() is { } service
            ? RunCloudAsync(progress => service.RestoreExactAsync(ApplyCloudLibraryAsync, EnsureLibraryUnchanged(), progress, CancellationToken.None, revisionId, expectedSnapshotId))
            : Task.CompletedTask;

    private async Task ShowCloudRevisionsAsync()
    {
        if (SignedInCloud() is not { } service) return;
        List<CloudRevision> revisions = [];
        // The list is read inside RunCloudAsync. If that read fails or is skipped, the list stays
        // empty and no window opens.
        await RunCloudAsync(async _ => revisions = await service.ListRevisionsAsync());
        if (revisions.Count == 0) return;
        var window = new CloudRevisionsWindow(revisions) { Owner = Application.Current.MainWindow };
        // The id of the revision marked current goes along as the expected snapshot id.
        if (window.ShowDialog() == true && window.SelectedRevision is { } revision)
            await RestoreFromCloudAsync(revision.Id, revisions.First(r => r.IsCurrent).Id);
    }

    /// <summary>A sync or restore stops before it writes anything when the playlists changed meanwhile.</summary>
    private Func<Task> EnsureLibraryUnchanged()
    {
        // The playlists are serialised to JSON now. The returned check serialises them again and
        // compares the strings, so a change in any serialised property cancels the job.
        var before = JsonSerializer.Serialize(Playlists.ToList());
        return () => JsonSerializer.Serialize(Playlists.ToList()) == before
            ? Task.CompletedTask
            : throw new OperationCanceledException(DesktopText.Get("Cloud_LibraryChanged"));
    }

    /// <summary>Writes the merged library the crash-safe way and shows it.</summary>
    private Task ApplyCloudLibraryAsync(CloudSyncLibrary library)
    {
        // Playback stops before the files it may be using are replaced.
        StopAll();
        CloudSyncLocalCommit.Apply(_playlistsService.PlaylistsFilePath, _mediaLibraryService.GetLibraryRoot(), library);
        // The selection is kept by id across the reload, falling back to the first playlist.
        var selectedId = SelectedPlaylist?.Id;
        Playlists.Clear();
        foreach (var playlist in _playlistsService.Load()) Playlists.Add(playlist);
        SelectedPlaylist = Playlists.FirstOrDefault(p => p.Id == selectedId) ?? Playlists.FirstOrDefault();
        MarkChanged();
        return Task.CompletedTask;
    }

    /// <summary>Runs one cloud job under the busy overlay; a failure is shown with its error code.</summary>
    private async Task RunCloudAsync(Func<IProgress<SboardProgress>, Task> job)
    {
        // A job already running makes this call return at once, and then no invitation refresh
        // follows either.
        if (_manualCloudSyncInProgress) return;
        _manualCloudSyncInProgress = true;
        BeginBusyOperation(DesktopText.Get("UI_Reading_cloud_changes_2798e6fe"), true);
        try
        {
            // Each progress message becomes the overlay status text.
            await job(new Progress<SboardProgress>(p => BackupRestoreStatus = p.Message));
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation, including a changed library, is a 5-second warning toast rather than a
            // dialog.
            ToastService.Show(ex.Message, ToastType.Warning, 5);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException or InvalidDataException or JsonException or UnauthorizedAccessException or ArgumentException)
        {
            DialogService.Warning(CloudSyncFailure.Describe(ex), DesktopText.Get("Cloud_Title"));
        }
        finally
        {
            EndBackupRestore();
            _manualCloudSyncInProgress = false;
        }
        // Runs after the overlay has closed, whether the job succeeded or failed.
        await RefreshInvitationsAsync();
    }

    /// <summary>Reads the pending invitations and the shared-DMX badges; offline, the last ones stay.</summary>
    private async Task RefreshInvitationsAsync()
    {
        // No CloudSyncService, or a user id that is not a GUID, leaves both lists as they were.
        if (_cloudSyncService is not CloudSyncService service || !Guid.TryParse(AuthUserId, out var userId)) return;
        try
        {
            // Playlist and DMX invitations are merged, then narrowed to those addressed to this
            // user whose status is "pending".
            var invitations = (await service.ListSharesAsync()).Concat(await service.ListDmxInvitationsAsync()).Where(s => s.RecipientUserId == userId && s.Status == "pending").ToList();
            // Badges come from DMX resources this user owns that have at least one pending or
            // accepted share.
            var shared = (await service.ListDmxSharesAsync()).Where(r => r.IsOwner && r.Shares.Any(s => s.Status is "pending" or "accepted")).ToList();
            // Both lists are replaced only after every read succeeded, so a failure keeps the
            // previous contents.
            PendingInvitations.Clear();
            foreach (var invitation in invitations) PendingInvitations.Add(invitation);
            SharedDmxBadges.Clear();
            SharedDmxBadges.UnionWith(shared.Select(r => (r.ResourceKind, r.PlaylistId)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or JsonException) { }
    }

    /// <summary>Accepting an invitation is followed by a sync, which brings the shared resource in.</summary>
    private async Task OpenNotificationsAsync()
    {
        // Read again first, so the window lists the latest invitations.
        await RefreshInvitationsAsync();
        var window = new NotificationsWindow { DataContext = PendingInvitations, Owner = Application.Current.MainWindow };
        window.ShowDialog();
        if (window.SelectedInvitation is not { } invitation || SignedInCloud() is not { } service) return;
        // Playlist invitations are changed by id; DMX ones pass the whole invitation.
        await RunCloudAsync(_ => invitation.ResourceKind == "playlist" ? service.ChangeShareAsync(invitation.Id, "accept") : service.ChangeDmxShareAsync(invitation, "accept"));
        await CloudBackupCommand.ExecuteAsync(null);
    }

    public async Task SaveCloudWorkstationNameAsync(string name)
    {
        // The trimmed name is stored locally even when nothing is uploaded.
        AppSettings.WorkstationName = name.Trim();
        if (_cloudSyncService is null || string.IsNullOrWhiteSpace(AuthUserId)) return;
        await RunCloudAsync(_ => _cloudSyncService.UpdateWorkstationAsync());
    }
}
