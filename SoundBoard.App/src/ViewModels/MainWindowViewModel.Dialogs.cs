/*
 * Runs the main window's dialog-driven actions: settings and playlist-group windows, export and
 * import of .sboard files, cover cropping, overlay text, moving a button between playlists, tags
 * and idle images. Most actions first pass an edit gate, change the models, and finish with
 * TriggerPlaylistsAutoSave. Import runs SboardService off the UI thread and asks about file
 * conflicts back on it through AskFileConflict. It then checks the plan limits and remaps DMX
 * timeline ids before it touches Playlists. Both backup paths pair BeginBusyOperation with
 * EndBackupRestore in a finally block.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.Views;

namespace SoundBoard.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Appended to a localized label to form the dialogs' "description|pattern" filter pair.
    /// </summary>
    private const string SboardPattern = "|*.sboard";
    private readonly IVideoService? _videoService;
    private ICollectionView? _visiblePlaylists;

    /// <summary>
    /// These expression-bodied properties build a new command on every read; the settings window
    /// gets this view model as its DataContext, so it binds to the same state.
    /// </summary>
    public ICommand OpenSettingsCommand => new RelayCommand(() => new MoreSettingsWindow { Owner = Application.Current.MainWindow, DataContext = this }.ShowDialog());
    public ICommand OpenPlaylistGroupsCommand => new RelayCommand(() => new PlaylistGroupsWindow(Playlists) { Owner = Application.Current.MainWindow }.ShowDialog());
    public ICommand ExportPlaylistsCommand => new AsyncRelayCommand(ExportPlaylistsAsync);
    public ICommand ImportPlaylistsCommand => new AsyncRelayCommand(ImportPlaylistsAsync);
    public ICommand CropCoverImageCommand => new RelayCommand<MediaButton>(CropCoverImage);
    public ICommand EditOverlayTextCommand => new RelayCommand<MediaButton>(EditOverlayText);
    public ICommand MoveSelectedButtonCommand => new RelayCommand<Playlist>(MoveSelectedButton);

    /// <summary>Every tag the buttons use, for the tag filter's suggestions.</summary>
    public IReadOnlyList<string> TagCatalog => ButtonTags.Catalog(Playlists);

    /// <summary>The playlists the local playlist groups let the list show.</summary>
    public ICollectionView VisiblePlaylists
    {
        get
        {
            // The view is built once, so the Changed handler below is subscribed only once.
            if (_visiblePlaylists != null) return _visiblePlaylists;
            // Every item is cast to Playlist and kept only while the current local groups include
            // its Id.
            var view = new ListCollectionView(Playlists) { Filter = item => LocalPlaylistGroups.Current.Includes(((Playlist)item).Id) };
            // The view can't see group membership changes on its own, so each change re-runs the
            // filter.
            LocalPlaylistGroups.Changed += (_, _) => view.Refresh();
            return _visiblePlaylists = view;
        }
    }

    /// <summary>Adds a tag to the selected button, spelled as the library already spells it, or removes one.</summary>
    public void SetButtonTag(string tag, bool add)
    {
        // Nothing changes when no button is selected or the edit gate refuses it.
        if (SelectedButton is not { } button || !AllowSelectedButtonEdits([button])) return;
        // Adding runs the appended list through Canonicalize against the catalog; removing
        // compares ignoring case, so removing "Intro" also drops "intro".
        button.Tags = add ? ButtonTags.Canonicalize(button.Tags.Append(tag), TagCatalog)
            : button.Tags.Where(existing => !string.Equals(existing, tag, StringComparison.OrdinalIgnoreCase)).ToList();
        // The tag filter may now show or hide the button; it stays selected while shown.
        ApplyFilter();
        if (FilteredButtons.Contains(button)) SelectedButton = button;
        TriggerPlaylistsAutoSave();
    }

    public void SavePlaylistOptions() => TriggerPlaylistsAutoSave();

    /// <summary>Played marks outlast a restart only in playlists set to keep them on disk.</summary>
    private void ForgetUnsavedPlayedButtons()
    {
        // Only playlists not set to save played marks are cleared; the others keep theirs.
        foreach (var button in Playlists.Where(playlist => !playlist.SavePlayedButtonsOnDisk).SelectMany(playlist => playlist.Buttons))
            button.HasBeenPlayed = false;
    }

    public void ResetPlaylistHistory(Playlist playlist)
    {
        // Clears every mark in this playlist whatever its disk setting, then saves.
        foreach (var button in playlist.Buttons) button.HasBeenPlayed = false;
        TriggerPlaylistsAutoSave();
    }

    public void ConfigurePlaylistIdleImage(Playlist playlist, bool clear)
    {
        // The stored path is the one AddFile returns, not the picked file's own path; cancelling
        // the picker returns before the refresh and save.
        if (clear) playlist.IdleImagePath = null;
        else
        {
            var dialog = new OpenFileDialog { Filter = ImageFilter() };
            if (dialog.ShowDialog() != true) return;
            playlist.IdleImagePath = _mediaLibraryService.AddFile(dialog.FileName);
        }
        RefreshIdleImage();
        TriggerPlaylistsAutoSave();
    }

    /// <summary>The output shows the idle image of the playing playlist, else of the one played last, else of the selected one.</summary>
    private void RefreshIdleImage() => _videoService?.SetPersistentImage(GetCurrentIdleImagePath() ?? "");

    public void ShowPlaylistIdleImage(Playlist playlist)
    {
        // Shown only when a path is set and the file still exists; without a video service nothing
        // happens.
        if (playlist.IdleImagePath is { } path && File.Exists(path)) _videoService?.ShowImageVisual(path);
    }

    /// <summary>
    /// For extensions such as ".png" and ".jpg" the pattern part becomes "*.png;*.jpg".
    /// </summary>
    private static string ImageFilter() => $"{DesktopText.Get("Dialog_ImageFiles")}|{string.Join(";", ImageExtensions.Select(extension => "*" + extension))}";

    private async Task ExportPlaylistsAsync()
    {
        // Cancelling either dialog returns before the busy state starts.
        var selection = new PlaylistSelectionDialog(Playlists) { Owner = Application.Current.MainWindow };
        if (selection.ShowDialog() != true) return;
        var dialog = new SaveFileDialog { FileName = "playlists.sboard", Filter = DesktopText.Get("Sboard_Files") + SboardPattern };
        if (dialog.ShowDialog() != true) return;
        // The finally block below always ends this busy state, even when an unlisted exception
        // propagates.
        BeginBusyOperation(DesktopText.Get("UI_Backup_playlists_f17b4d9c"), true);
        try
        {
            // Progress<T> is created here on the UI thread, so its status updates are posted back
            // to that thread.
            await new SboardService(_mediaLibraryService, AppSettings).ExportAsync(dialog.FileName, selection.SelectedPlaylists,
                new Progress<SboardProgress>(progress => BackupRestoreStatus = progress.Message));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only I/O, access and invalid-data failures reach this dialog; any other exception
            // still propagates after the finally block.
            DialogService.Error(ex.Message, DesktopText.Get("UI_Backup_playlists_f17b4d9c"));
        }
        finally
        {
            EndBackupRestore();
        }
    }

    /// <summary>
    /// Imported playlists replace those with the same id and join the list otherwise, within the
    /// plan's limits; their timelines join the DMX library under the ids it keeps for them.
    /// </summary>
    private async Task ImportPlaylistsAsync()
    {
        var dialog = new OpenFileDialog { Filter = DesktopText.Get("Sboard_Files") + SboardPattern };
        if (dialog.ShowDialog() != true) return;
        BeginBusyOperation(DesktopText.Get("Sboard_Import"), true);
        try
        {
            // AskFileConflict is passed as the callback the import calls for each clashing file.
            var result = await new SboardService(_mediaLibraryService, AppSettings).ImportAsync(dialog.FileName,
                new Progress<SboardProgress>(progress => BackupRestoreStatus = progress.Message), AskFileConflict);
            // Runs before the matching below, so the targets and limit checks use result as this
            // call leaves it.
            ExcludeReceivedBackupPlaylists(result);
            // replaced[i] pairs with result.Playlists[i]; null means the playlist is new.
            var replaced = result.Playlists.Select(playlist => SharedBackupRestore.FindTarget(Playlists, playlist)).ToList();
            // Placeholders don't count toward the button limit.
            static int MediaButtons(Playlist playlist) => playlist.Buttons.Count(button => !button.IsPlaceholder);
            // Only the net gain in media buttons is checked: importing 10 and 4 buttons, where the
            // first replaces a playlist holding 6, asks CanAddButtons(8). Any refusal returns
            // before Playlists changes.
            if (!AllowImportedPlaylistMerge(result.Playlists)
                || !CanAddButtons(result.Playlists.Sum(MediaButtons) - replaced.OfType<Playlist>().Sum(MediaButtons))
                || !WithinLimit("maxPlaylists", 3, replaced.Count(target => target == null))) return;
            if (result.DmxLibrary is { } library)
            {
                // Maps each incoming timeline id to the local id the merge kept, so buttons point
                // at the merged timelines; ids missing from the map stay as they are.
                var ids = new Dictionary<Guid, Guid>();
                new DmxLibraryService(_mediaLibraryService.GetLibraryRoot()).Merge(library, DmxTimelineRestoreDialog.Resolve, ids);
                foreach (var button in result.Playlists.SelectMany(playlist => playlist.Buttons))
                    if (button.DmxTimelineId is { } id && ids.TryGetValue(id, out var local)) button.DmxTimelineId = local;
            }
            // Runs before the imported playlists join the list.
            ButtonTags.Reconcile(result.Playlists, Playlists);
            for (var i = 0; i < result.Playlists.Count; i++)
            {
                // A replacement takes the old playlist's index, so its position in the list is
                // kept.
                if (replaced[i] is { } target) Playlists[Playlists.IndexOf(target)] = result.Playlists[i];
                else Playlists.Add(result.Playlists[i]);
            }
            foreach (var warning in result.Warnings) ToastService.Show(warning, ToastType.Warning, 5);
            MarkChanged();
            ShowPlaylist(result.Playlists.FirstOrDefault());
            TriggerPlaylistsAutoSave();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // Cancellation is swallowed above without a message; only the listed failure kinds
            // reach this error dialog.
            DialogService.Error(ex.Message, DesktopText.Get("Sboard_Import"));
        }
        finally
        {
            EndBackupRestore();
        }
    }

    /// <summary>Asked from the import's worker thread; "don't ask again" answers the rest of the import the same way.</summary>
    private static SboardFileConflictDecision AskFileConflict(SboardFileConflict conflict) => Application.Current.Dispatcher.Invoke(() =>
    {
        // Dispatcher.Invoke runs this on the UI thread and blocks the import's worker until the
        // dialog closes.
        var dialog = new AppDialog(DesktopText.Format("Sboard_FileConflict", conflict.FileName, conflict.ExistingSize, conflict.IncomingSize),
            DesktopText.Get("Sboard_Import"), MessageBoxButton.OK, MessageBoxImage.Question, MessageBoxResult.Cancel,
            new AppDialogButton(DesktopText.Get("UI_Cancel_19766ed6"), MessageBoxResult.Cancel, IsCancel: true),
            new AppDialogButton(DesktopText.Get("UI_Keep_current_1c215e3e"), MessageBoxResult.No),
            new AppDialogButton(DesktopText.Get("Sboard_KeepBoth"), MessageBoxResult.OK, IsDefault: true),
            new AppDialogButton(DesktopText.Get("UI_Overwrite_b24963ea"), MessageBoxResult.Yes, IsDanger: true)) { Owner = Application.Current.MainWindow };
        // The session checkbox's state is returned as the decision's second value.
        dialog.ShowSessionOption();
        dialog.ShowDialog();
        // A dialog closed without a button keeps its default Cancel result, which maps to Cancel.
        return new SboardFileConflictDecision(dialog.Result switch
        {
            MessageBoxResult.Yes => SboardFileConflictResolution.Replace,
            MessageBoxResult.No => SboardFileConflictResolution.Skip,
            MessageBoxResult.OK => SboardFileConflictResolution.KeepBoth,
            _ => SboardFileConflictResolution.Cancel
        }, dialog.SessionOptionChecked);
    });

    private void CropCoverImage(MediaButton? button)
    {
        // Same edit gate as tag changes; a null button does nothing.
        if (button == null || !AllowSelectedButtonEdits([button])) return;
        var source = new OpenFileDialog { Filter = ImageFilter() };
        if (source.ShowDialog() != true) return;
        var crop = new ImageCropDialog(source.FileName, _mediaLibraryService.GetImageFolder()) { Owner = Application.Current.MainWindow };
        // A cancelled crop or a missing output path leaves the cover unchanged.
        if (crop.ShowDialog() != true || crop.CroppedImagePath == null) return;
        button.CoverImagePath = crop.CroppedImagePath;
        ApplyFilter();
        TriggerPlaylistsAutoSave();
    }

    private void EditOverlayText(MediaButton? button)
    {
        if (button == null || !AllowSelectedButtonEdits([button])) return;
        // A null overlay text opens the dialog with an empty string.
        var dialog = new OverlayTextDialog(button.OverlayText ?? "") { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;
        button.OverlayText = dialog.Text;
        TriggerPlaylistsAutoSave();
    }

    private void MoveSelectedButton(Playlist? target)
    {
        // Both a selection and a target are required, and the shared-move gate must allow the
        // move.
        if (SelectedButton is not { } button || target == null || !AllowSharedButtonMove([button], target)) return;
        var source = Playlists.First(p => p.Buttons.Contains(button));
        // Moving a button into its own playlist does nothing.
        if (ReferenceEquals(source, target)) return;
        // Buttons and ButtonIds are updated together so they stay in step; the button goes to the
        // end of the target.
        source.Buttons.Remove(button);
        source.ButtonIds.Remove(button.Id);
        target.Buttons.Add(button);
        target.ButtonIds.Add(button.Id);
        ApplyFilter();
        MarkChanged();
        TriggerPlaylistsAutoSave();
    }
}
