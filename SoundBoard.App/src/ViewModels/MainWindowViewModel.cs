/*
 * Covers deleting buttons and playlists, duplicating playlists, routing key presses, tracking what
 * is currently playing, and the seek-bar segment maths. The delete paths first stop playback. For
 * playlists that are not shared, they record cloud deletions and abandon the delete if recording
 * fails. Only then do they remove items and delete media files that no other button still
 * references. RegisterActiveMedia and UnregisterActiveMedia keep ActiveMediaItems and each
 * button's IsPlaying flag in step, and they apply the replace, fade and pause rules when a new
 * button starts. The segment helpers convert between absolute file positions and button-relative
 * positions so that reporting and seeking use the same maths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.Resources;

namespace SoundBoard.App.ViewModels;

public partial class MainWindowViewModel : BaseViewModel
{
    /// <summary>
    /// Removes a button from whichever playlist holds it and then deletes its media and cover files
    /// unless another button still points at them. Callers can pass showToast and autoSave as false
    /// to suppress the toast and the save.
    /// </summary>
    private void OnDeleteButton(MediaButton button, bool showToast = true, bool autoSave = true)
    {
        // Nothing happens when no playlist is selected, even though the owner below is searched
        // across all playlists, not just the selected one.
        if (button == null || SelectedPlaylist == null) return;

        // The owner is found by reference membership, so a button that belongs to no playlist is
        // ignored.
        var ownerPlaylist = Playlists.FirstOrDefault(p => p.Buttons.Contains(button));
        if (ownerPlaylist == null) return;
        if (!AllowSharedPlaylistEdit(ownerPlaylist)) return;

        // A path counts as used elsewhere if any other button has it as its media, cover or action
        // image. For example, if the deleted button's FilePath is "x" and another button's
        // CoverImagePath is "x", then "x" is kept. Duplicated playlists share paths, so this check
        // matters.
        bool isFileUsedElsewhere = false;
        if (!string.IsNullOrEmpty(button.FilePath))
        {
            foreach (var playlist in Playlists)
            {
                foreach (var btn in playlist.Buttons)
                {
                    if (btn != button && (btn.FilePath == button.FilePath || btn.CoverImagePath == button.FilePath || btn.ActionImagePath == button.FilePath))
                    {
                        isFileUsedElsewhere = true;
                    }
                }
            }
        }

        bool isCoverUsedElsewhere = false;
        // This is skipped when the cover equals the media path, because that path is already
        // handled by the first scan and by the first delete below.
        if (!string.IsNullOrEmpty(button.CoverImagePath) && button.CoverImagePath != button.FilePath)
        {
            foreach (var playlist in Playlists)
            {
                foreach (var btn in playlist.Buttons)
                {
                    if (btn != button && (btn.FilePath == button.CoverImagePath || btn.CoverImagePath == button.CoverImagePath || btn.ActionImagePath == button.CoverImagePath))
                    {
                        isCoverUsedElsewhere = true;
                    }
                }
            }
        }

        // Playback is stopped while the button is still in its playlist, so its active-media entry
        // and playing state get cleared.
        StopButtonBeforeDeletion(button);

        // For non-shared playlists the cloud deletion must be recorded first. If that fails, the
        // method returns before anything is removed, although playback has already been stopped.
        if (ownerPlaylist.Sharing is null &&
            !RecordCloudDeletions([
                new CloudSyncEntityKey(CloudSyncEntityKind.Button, button.Id)
            ]))
        {
            return;
        }

        // Buttons and ButtonIds are both updated so the two collections stay in step.
        ownerPlaylist.Buttons.Remove(button);
        ownerPlaylist.ButtonIds.Remove(button.Id);
        ApplyFilter();
        NotifyButtonSelectionChanged();
        MarkChanged();

        if (showToast)
            ToastService.Show(DesktopText.FormatTemplate(Strings.Toast_ButtonDeleted, button.Label), ToastType.Success);
        if (autoSave)
            TriggerPlaylistsAutoSave();

        // Files are deleted after the model change and save. A failure here only shows an error
        // toast; the button stays deleted.
        try
        {
            if (!string.IsNullOrEmpty(button.FilePath) && !isFileUsedElsewhere)
            {
                _mediaLibraryService.DeleteFile(button.FilePath);
            }

            if (!string.IsNullOrEmpty(button.CoverImagePath) && button.CoverImagePath != button.FilePath && !isCoverUsedElsewhere)
            {
                _mediaLibraryService.DeleteFile(button.CoverImagePath);
            }
        }
        catch (Exception ex)
        {
            ToastService.Show(DesktopText.FormatTemplate(Strings.Toast_ButtonDeleteFailed, ex.Message), ToastType.Error);
        }
    }

    /// <summary>
    /// Stops a button's playback by whichever route fits it, then drops its now-playing entry. It
    /// returns at once if the button is not listed as active, is not the current media, and is not
    /// flagged as playing.
    /// </summary>
    private void StopButtonBeforeDeletion(MediaButton button)
    {
        bool isActive = ActiveMediaItems.Any(i => i.Button == button);
        bool isCurrent = ReferenceEquals(_mediaService.CurrentMedia, button);
        if (!isActive && !isCurrent && !button.IsPlaying)
        {
            return;
        }

        try
        {
            // Images are stopped through the concrete MediaService. The current media uses the
            // general Stop. Other audio and video is stopped by file path, and other media types
            // reach no stop call here.
            if (button.MediaType == MediaType.Image)
            {
                (_mediaService as MediaService)?.StopImage(button);
            }
            else if (isCurrent)
            {
                _mediaService.Stop();
            }
            else if (!string.IsNullOrWhiteSpace(button.FilePath))
            {
                switch (button.MediaType)
                {
                    case MediaType.Audio:
                        _audioService.StopByFilePath(button.FilePath);
                        break;
                    case MediaType.Video:
                        _mediaService.StopVideoByFilePath(button.FilePath);
                        break;
                }
            }

            // The current media is cleared after stopping, so later checks no longer see the
            // deleted button as current.
            if (isCurrent)
            {
                (_mediaService as MediaService)?.UpdateCurrentMedia(null);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // This runs even if stopping threw, so the button is taken out of ActiveMediaItems and
            // marked not playing either way.
            UnregisterActiveMedia(button);
            RefreshActiveMediaItems();
        }
    }

    private void OnRenamePlaylist(Playlist? playlist)
    {
        OnRename(playlist);
    }

    /// <summary>
    /// The last remaining playlist cannot be deleted (Count &lt;= 1). Work starts only after the
    /// user confirms with Yes.
    /// </summary>
    private async void OnDeletePlaylist(Playlist? playlist)
    {
        if (playlist == null || Playlists.Count <= 1) return;
        if (!AllowSharedPlaylistDelete(playlist)) return;

        var result = DialogService.Show(
            Strings.Dialog_DeletePlaylist,
            Strings.Dialog_ConfirmDelete,
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result == System.Windows.MessageBoxResult.Yes)
        {
            BeginBusyOperation(DesktopText.Format($"UI_Deleting_playlist_0_a0ae3578", playlist.Name), true);
            // Yielding lets the UI show the busy state before the synchronous deletion work runs.
            await Task.Yield();
            try
            {
                // The index is captured before removal so the selection can move to the playlist
                // that takes its place.
                int index = Playlists.IndexOf(playlist);
                var playlistName = playlist.Name;
                // Every button and the playlist itself are recorded in one call. On failure the
                // return still passes through finally, which ends the busy state.
                if (playlist.Sharing is null &&
                    !RecordCloudDeletions([
                        ..playlist.Buttons.Select(b => new CloudSyncEntityKey(CloudSyncEntityKind.Button, b.Id)),
                        new CloudSyncEntityKey(CloudSyncEntityKind.Playlist, playlist.Id)
                    ]))
                {
                    return;
                }
                Playlists.Remove(playlist);

                try
                {
                    BackupRestoreStatus = DesktopText.Get($"UI_Cleaning_orphaned_media_files_93663c2f");
                    // Cleanup receives only the remaining playlists, so files referenced solely by
                    // the deleted one are treated as orphans. A failure produces a warning toast,
                    // but the deletion stands.
                    _mediaLibraryService.CleanupOrphanedFiles(Playlists);
                }
                catch (Exception ex)
                {
                    ToastService.Show(DesktopText.Format($"UI_Playlist_deleted_but_orphan_cleanup_cdb3c0b1", ex.Message), ToastType.Warning, 5);
                }

                MarkChanged();
                ToastService.Show(DesktopText.FormatTemplate(Strings.Toast_PlaylistDeleted, playlistName), ToastType.Success);
                TriggerPlaylistsAutoSave();

                if (SelectedPlaylist == null || ReferenceEquals(SelectedPlaylist, playlist))
                {
                    // Playlists is never empty here, because Count was above 1 before removal.
                    // With 4 playlists, deleting index 2 gives min(2, 2) = 2, which is the one
                    // that followed it. Deleting index 3 gives min(3, 2) = 2, which is the new
                    // last playlist.
                    var next = Math.Max(0, Math.Min(index, Playlists.Count - 1));
                    SelectedPlaylist = Playlists[next];
                }
            }
            finally
            {
                // Closes the busy operation opened above on every path, including the early
                // return.
                EndBackupRestore();
            }
        }
    }

    /// <summary>
    /// Builds a copy of the playlist with new Ids, copies its playback settings and buttons, and
    /// inserts it after the source. The button limit is checked against the number of
    /// non-placeholder buttons only.
    /// </summary>
    private void OnDuplicatePlaylist(Playlist? playlist)
    {
        if (playlist == null) return;
        if (!CanAddButtons(playlist.Buttons.Count(button => !button.IsPlaceholder)))
        {
            return;
        }

        var newPlaylist = new Playlist
        {
            Id = Guid.NewGuid(),
            Name = DesktopText.Format($"UI_Copy_of_0_7471a046", playlist.Name),
            PlaybackMode = playlist.PlaybackMode,
            IsLoopEnabled = playlist.IsLoopEnabled,
            IdleImagePath = playlist.IdleImagePath,
            IsMixOnTransitionEnabled = playlist.IsMixOnTransitionEnabled,
            RepeatedMediaButtonClickAction = playlist.RepeatedMediaButtonClickAction,
            IsAutoAdvanceEnabled = playlist.IsAutoAdvanceEnabled,
            DimPlayedButtons = playlist.DimPlayedButtons,
            SavePlayedButtonsOnDisk = playlist.SavePlayedButtonsOnDisk,
            CrossfadeDuration = playlist.CrossfadeDuration,
            SortOrder = playlist.SortOrder + 1
        };

        // Every button is copied, placeholders included, and each copy gets a new Id. Tags and
        // MediaTypes get new lists, so editing them on a copy leaves the original alone. File
        // paths are shared, which is why deletion checks for other references.
        foreach (var original in playlist.Buttons)
        {
            var copy = new MediaButton
            {
                Id = Guid.NewGuid(),
                Label = original.Label,
                DmxTimelineId = original.DmxTimelineId,
                Notes = original.Notes,
                ActionImagePath = original.ActionImagePath,
                ImageStartSeconds = original.ImageStartSeconds,
                ImageDurationSeconds = original.ImageDurationSeconds,
                OverlayText = original.OverlayText,
                TextStartSeconds = original.TextStartSeconds,
                TextDurationSeconds = original.TextDurationSeconds,
                Tags = new List<string>(original.Tags),
                FilePath = original.FilePath,
                MediaType = original.MediaType,
                MediaTypes = new List<MediaType>(original.MediaTypes),
                Color = original.Color,
                CoverImagePath = original.CoverImagePath,
                KeyboardShortcut = original.KeyboardShortcut,
                StartTime = original.StartTime,
                EndTime = original.EndTime,
                FileDurationSeconds = original.FileDurationSeconds,
                FadeInDuration = original.FadeInDuration,
                FadeOutDuration = original.FadeOutDuration,
                AllowOverlap = original.AllowOverlap,
                PauseWhenReplaced = original.PauseWhenReplaced,
                RepeatedMediaButtonClickAction = original.RepeatedMediaButtonClickAction,
                IsLoopEnabled = original.IsLoopEnabled,
                ButtonType = original.ButtonType,
                TargetPlaylistId = original.TargetPlaylistId,
                PlayTargetPlaylist = original.PlayTargetPlaylist,
                ShowTargetPlaylistOnPlay = original.ShowTargetPlaylistOnPlay,
                SortOrder = original.SortOrder
            };
            newPlaylist.Buttons.Add(copy);
            newPlaylist.ButtonIds.Add(copy.Id);
        }

        int index = Playlists.IndexOf(playlist);
        // The copy goes directly after the source and becomes the selection.
        Playlists.Insert(index + 1, newPlaylist);
        SelectedPlaylist = newPlaylist;
        MarkChanged();
        TriggerPlaylistsAutoSave();
    }

    /// <summary>
    /// Clears all registrations and then registers the buttons of every playlist, so shortcuts work
    /// for all playlists, not only the selected one.
    /// </summary>
    private void RegisterPlaylistShortcuts()
    {
        _keyboardShortcutService.UnregisterAll();
        foreach (var playlist in Playlists)
        {
            _keyboardShortcutService.RegisterAll(playlist.Buttons);
        }
    }

    private async void OnButtonTriggeredByShortcut(MediaButton button)
    {
        await PlayMediaAsync(button);
    }

    /// <summary>
    /// Returns true when the key was handled. While the search box has focus, every key passes
    /// through to it.
    /// </summary>
    public bool HandleKeyDown(Key key, ModifierKeys modifiers)
    {
        if (IsSearchBoxFocused)
        {
            return false;
        }

        // Space with no modifiers is consumed even when Stop cannot run, so it never reaches
        // button shortcuts.
        if (key == Key.Space && modifiers == ModifierKeys.None)
        {
            if (StopCommand.CanExecute(null))
            {
                StopCommand.Execute(null);
            }

            return true;
        }

        return _keyboardShortcutService.HandleKeyDown(key, modifiers);
    }

    /// <summary>
    /// End events for images, and those raised during a single-media loop crossfade, do not trigger
    /// playback progression.
    /// </summary>
    private async void OnMediaEnded()
    {
        if (_mediaService.CurrentMedia?.MediaType == MediaType.Image) return;
        if (_isSingleMediaLoopCrossfading) return;

        OnPlaybackFinished();
    }

    private void OnMediaChanged()
    {
        RememberNextContext();
        NextCommand?.NotifyCanExecuteChanged();
        // The progression flag is reset only outside a switch, so a switch in progress does not
        // re-arm progression.
        if (!_isSwitching) _hasTriggeredProgression = false;
        OnPropertyChanged(nameof(CurrentMedia));
        OnPropertyChanged(nameof(CanToggleCurrentMediaLoop));
        OnPropertyChanged(nameof(IsCurrentMediaLoopEnabled));
        RefreshActiveMediaItems();
    }

    /// <summary>
    /// Adds the button to ActiveMediaItems after applying the replacement rules. Those rules apply
    /// only to audio or video buttons that are not DMX-only and do not allow overlap.
    /// </summary>
    private void RegisterActiveMedia(MediaButton button)
    {
        if (!button.IsDmxOnly && (button.MediaType == MediaType.Audio || button.MediaType == MediaType.Video))
        {
            EnsureMediaExecution(button);

            if (!button.EffectiveAllowOverlap)
            {
                // The list is snapshotted because the loop body can remove items. Every active
                // item of the same media type is told it was replaced. Only items that themselves
                // allow overlap, when the incoming execution's AllowOverlap is exactly false, are
                // then faded or stopped.
                foreach (ActiveMediaItemViewModel existingItem in ActiveMediaItems.Where(i => i.Button.MediaType == button.MediaType).ToList())
                {
                    existingItem.Button.Execution?.Replaced();

                    if (!existingItem.Button.EffectiveAllowOverlap ||
                        button.Execution?.AllowOverlap != false)
                    {
                        continue;
                    }

                    var owner = Playlists.FirstOrDefault(p => p.Buttons.Contains(button));
                    // The fade comes from the incoming button's owning playlist. With mixing on,
                    // the outgoing item's own FadeOutDuration is used if it is positive, otherwise
                    // the playlist crossfade; for example, own 0 and crossfade 2 gives 2 s. With
                    // mixing off the value is 0, which stops the item immediately.
                    var fadeOutSeconds = owner?.IsMixOnTransitionEnabled == true
                        ? existingItem.Button.FadeOutDuration > 0
                            ? existingItem.Button.FadeOutDuration
                            : owner.CrossfadeDuration
                        : 0;
                    // A fade needs the concrete MediaService and a successful FadeOutButton call.
                    // Otherwise the item is stopped outright.
                    if (fadeOutSeconds > 0 &&
                        _mediaService is MediaService mediaService &&
                        mediaService.FadeOutButton(existingItem.Button, fadeOutSeconds))
                    {
                        existingItem.MarkFadingOut(TimeSpan.FromSeconds(fadeOutSeconds));
                    }
                    else
                    {
                        StopActiveMediaCore(existingItem, stopImage: false);
                    }
                }
            }
        }

        // A non-overlapping audio or video start pauses any active image items.
        if (!button.EffectiveAllowOverlap && !button.IsDmxOnly && (button.MediaType == MediaType.Audio || button.MediaType == MediaType.Video))
        {
            foreach (ActiveMediaItemViewModel existingItem in ActiveMediaItems.Where(i => i.MediaType == MediaType.Image).ToList())
            {
                PauseReplacedMedia(existingItem, button);
            }
        }

        if (!button.EffectiveAllowOverlap && !button.IsDmxOnly)
        {
            MarkSupersededVisualItems(button);
        }

        // Re-registering a button removes its old entry, so it appears once, at the end, with a
        // new sequence number.
        var existingSameItem = ActiveMediaItems.FirstOrDefault(i => i.Button == button);
        if (existingSameItem != null)
        {
            ActiveMediaItems.Remove(existingSameItem);
        }

        button.IsPlaying = true;
        // The sequence counter increases on every registration and records click order.
        ActiveMediaItems.Add(new ActiveMediaItemViewModel(button, ++_activeMediaClickSequence));
        if (AppSettings.NowPlayingPanelOpen)
        {
            IsNowPlayingDrawerOpen = true;
        }
        OnPropertyChanged(nameof(HasActiveMediaItems));
        OnPropertyChanged(nameof(IsNowPlayingPanelVisible));
        RefreshPlaylistPlayingIndicators();
    }

    /// <summary>
    /// Video items that are still running stay visible as fading-out entries for the retain
    /// duration rather than vanishing. A running current video that is missing from the list is
    /// added as a fading entry.
    /// </summary>
    private void MarkSupersededVisualItems(MediaButton incomingButton)
    {
        bool incomingIsVisual = incomingButton.MediaType == MediaType.Video || incomingButton.MediaType == MediaType.Image;
        bool incomingIsAudio = incomingButton.MediaType == MediaType.Audio;
        if (!incomingIsVisual && !incomingIsAudio)
        {
            return;
        }

        var retainDuration = GetVisualRetainDuration(incomingButton);

        // Paused videos and videos already fading are left alone.
        foreach (var existingItem in ActiveMediaItems.Where(i =>
                     i.MediaType == MediaType.Video &&
                     i.Button != incomingButton &&
                     !i.Button.IsPaused &&
                     !i.IsFadingOut).ToList())
        {
            existingItem.Button.IsPlaying = false;
            existingItem.MarkFadingOut(retainDuration);
        }

        var currentVisual = _mediaService.CurrentMedia;
        if (currentVisual != null &&
            currentVisual != incomingButton &&
            currentVisual.MediaType == MediaType.Video &&
            !currentVisual.IsPaused &&
            !ActiveMediaItems.Any(i => i.Button == currentVisual))
        {
            var currentVisualItem = new ActiveMediaItemViewModel(currentVisual, ++_activeMediaClickSequence);
            currentVisualItem.MarkFadingOut(retainDuration);
            ActiveMediaItems.Add(currentVisualItem);
        }
    }

    /// <summary>
    /// The owner is the incoming button's playlist, or the playback playlist as a fallback. With
    /// mixing off the result is 500 ms. Otherwise it is the largest of outgoing fade-out, incoming
    /// fade-in and crossfade, plus 0.5 s. For example, values of 1, 3 and 2 give 3.5 s, and all
    /// zeros give 0.5 + 0.5 = 1 s.
    /// </summary>
    private TimeSpan GetVisualRetainDuration(MediaButton incomingButton)
    {
        var owner = Playlists.FirstOrDefault(p => p.Buttons.Contains(incomingButton)) ?? GetPlaybackPlaylist();
        if (owner?.IsMixOnTransitionEnabled != true)
        {
            return TimeSpan.FromMilliseconds(500);
        }

        var outgoingFadeSeconds = _mediaService.CurrentMedia?.FadeOutDuration ?? 0;
        var playlistCrossfadeSeconds = owner?.CrossfadeDuration ?? 0;
        var incomingFadeSeconds = incomingButton.FadeInDuration;
        var seconds = Math.Max(Math.Max(outgoingFadeSeconds, incomingFadeSeconds), playlistCrossfadeSeconds);
        if (seconds <= 0)
        {
            seconds = 0.5;
        }

        return TimeSpan.FromSeconds(seconds + 0.5);
    }

    /// <summary>
    /// Removes every entry for this exact instance and clears IsPlaying even when none was listed.
    /// </summary>
    private void UnregisterActiveMedia(MediaButton button)
    {
        foreach (var item in ActiveMediaItems.Where(i => i.Button == button).ToList())
        {
            ActiveMediaItems.Remove(item);
        }

        button.IsPlaying = false;
        OnPropertyChanged(nameof(HasActiveMediaItems));
        OnPropertyChanged(nameof(IsNowPlayingPanelVisible));
        RefreshPlaylistPlayingIndicators();
    }

    // ===== Seek-bar support =====
    //
    // The seek bar shows a button-relative position and duration: the slice of the
    // underlying file between <see cref="MediaButton.StartTime"/> and
    // <see cref="MediaButton.EndTime"/>. Without an end time the segment runs to the
    // end of the file.
    //
    // All conversions go through the helpers below so the same segment math is used
    // both when reporting position to the UI and when the user drags the bar.

    private static double GetSegmentStart(MediaButton? button)
    {
        if (button == null) return 0;
        // A negative StartTime is treated as 0.
        return Math.Max(0, button.StartTime);
    }

    private static double GetSegmentEnd(MediaButton? button, double mediaDurationSeconds)
    {
        if (button == null) return Math.Max(0, mediaDurationSeconds);
        var segmentStart = GetSegmentStart(button);
        // EndTime 0 or less means the end of the file. A known duration caps the end: with EndTime
        // 90 and duration 60, the end is 60. The end never falls below the start: StartTime 10 and
        // EndTime 5 give 10, a zero-length segment. With unknown duration (0) and no EndTime, the
        // end equals the start.
        var segmentEnd = button.EndTime > 0 ? button.EndTime : mediaDurationSeconds;
        if (mediaDurationSeconds > 0)
        {
            segmentEnd = segmentEnd > 0 ? Math.Min(segmentEnd, mediaDurationSeconds) : mediaDurationSeconds;
        }
        return Math.Max(segmentStart, segmentEnd);
    }

    private static double GetSegmentDuration(MediaButton? button, double mediaDurationSeconds)
    {
        return Math.Max(0, GetSegmentEnd(button, mediaDurationSeconds) - GetSegmentStart(button));
    }

    /// <summary>
    /// With a segment of 10 to 40 s, absolute 25 gives 15, absolute 5 gives 0 and absolute 50 gives
    /// 30.
    /// </summary>
    private static double ToRelativeSegmentPosition(MediaButton? button, double absolutePositionSeconds, double mediaDurationSeconds)
    {
        var segmentDuration = GetSegmentDuration(button, mediaDurationSeconds);
        return ClampSeconds(absolutePositionSeconds - GetSegmentStart(button), segmentDuration);
    }

    private static double ToAbsoluteSegmentPosition(MediaButton? button, double relativePositionSeconds, double mediaDurationSeconds)
    {
        var segmentDuration = GetSegmentDuration(button, mediaDurationSeconds);
        return GetSegmentStart(button) + ClampSeconds(relativePositionSeconds, segmentDuration);
    }

    private static double ClampSeconds(double value, double max)
    {
        // NaN or infinite values become 0.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0;
        }

        // A max that is zero, negative or not finite means the length is unknown, so only the
        // lower bound of 0 is applied.
        if (max > 0 && !double.IsNaN(max) && !double.IsInfinity(max))
        {
            return Math.Max(0, Math.Min(value, max));
        }

        return Math.Max(0, value);
    }

    /// <summary>
    /// The slider value is clamped to the segment, converted to a file position for the seek,
    /// stored as the relative position, and then copied to the matching now-playing entries.
    /// </summary>
    public void SeekCurrentMediaToRelativePosition(double relativePositionSeconds)
    {
        var mediaDurationSeconds = _mediaService.GetDuration().TotalSeconds;
        var segmentDuration = GetSegmentDuration(_mediaService.CurrentMedia, mediaDurationSeconds);
        var clampedSegmentPosition = ClampSeconds(relativePositionSeconds, segmentDuration);
        var absolutePositionSeconds = ToAbsoluteSegmentPosition(_mediaService.CurrentMedia, clampedSegmentPosition, mediaDurationSeconds);
        _mediaService.Seek(TimeSpan.FromSeconds(absolutePositionSeconds));
        _currentPositionSeconds = clampedSegmentPosition;
        OnPropertyChanged(nameof(CurrentPositionSeconds));
        OnPropertyChanged(nameof(TimeDisplay));
        SynchronizeSeekDisplays(_mediaService.CurrentMedia, clampedSegmentPosition, mediaDurationSeconds);
    }

    private void SynchronizeSeekDisplays(MediaButton? button, double relativePositionSeconds, double mediaDurationSeconds)
    {
        if (button == null)
        {
            return;
        }

        var segmentDuration = GetSegmentDuration(button, mediaDurationSeconds);
        var clampedSegmentPosition = ClampSeconds(relativePositionSeconds, segmentDuration);

        // Entries match by reference or by Id, so an entry wrapping another instance with the same
        // Id is updated too. Entries the user is currently dragging are skipped so the drag is not
        // overwritten.
        foreach (var item in ActiveMediaItems.Where(item => item.Button == button || item.Button.Id == button.Id))
        {
            if (item.IsDraggingSeek) continue;
            item.DurationSeconds = segmentDuration;
            item.PositionSeconds = clampedSegmentPosition;
        }

    }
}
