/*
 * Handles the DMX editor's fixture-group context menus, its JSON-snapshot undo/redo, segment
 * splitting, drag-panning of the timeline and segment selection. Most edits are wrapped in two
 * CommitHistory calls: the first records any pending change as its own step, and the second
 * records the edit itself. _historyCurrent holds the baseline snapshot, and _undoTimeline and
 * _redoTimeline hold older and undone snapshots. RestoreHistory rebuilds Preview's tracks from a
 * snapshot while _restoringHistory blocks commits. Panning runs from MouseDown (record origin) to
 * MouseMove (start past the drag threshold and capture the mouse) to MouseUp or lost capture,
 * which all end in EndTimelinePan.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using SoundBoard.App.Helpers;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views;

public partial class DmxEditorWindow
{
    private void PopulateFixtureGroupMenu(ContextMenu menu, DmxTimelineTrack track)
    {
        // Removes existing entries tagged "GroupAction" before the new ones are added.
        foreach (var item in menu.Items.OfType<MenuItem>().Where(i => Equals(i.Tag, "GroupAction")).ToArray())
            menu.Items.Remove(item);
        // A group track gets only an inherit submenu with one entry per non-group track, and it is
        // disabled when there are none.
        if (track.IsGroup)
        {
            var inherit = FixtureAction(DesktopText.Get("Dmx_InheritFromFixture"), "\uE8AB");
            foreach (var fixture in Preview.Tracks.Where(t => !t.IsGroup))
                inherit.Items.Add(FixtureAction(fixture.Name, "\uE793", (_, _) => CopyFixtureIntoGroup(fixture, track)));
            inherit.IsEnabled = inherit.Items.Count > 0;
            menu.Items.Add(inherit);
            return;
        }
        // The actions target every selected visible fixture only if the clicked track is among
        // them; otherwise they target the clicked track alone. For example, with three fixtures
        // selected, right-clicking an unselected fourth acts on the fourth only.
        var selected = Preview.VisibleTracks.Where(t => t.IsFixtureSelected && !t.IsGroup).ToArray();
        if (!selected.Contains(track)) selected = [track];
        var move = FixtureAction(DesktopText.Get("Dmx_MoveToGroup"), "\uE8DE");
        var groups = Preview.Tracks.Where(t => t.IsGroup).ToArray();
        foreach (var group in groups)
            move.Items.Add(FixtureAction(group.Name, "\uE902", (_, _) =>
            {
                // The first commit keeps earlier pending edits as a separate undo step. The second
                // runs only when AssignGroup reports a change, so a no-op adds no history.
                if (!CanEditGroups) return;
                CommitHistory();
                if (Preview.AssignGroup(selected, group))
                {
                    Preview.SelectedTrack = track;
                    CommitHistory();
                }
            }));
        move.IsEnabled = groups.Length > 0;
        menu.Items.Add(move);
        var remove = FixtureAction(DesktopText.Get("Dmx_RemoveFromGroup"), "\uE8F2", (_, _) =>
        {
            if (!CanEditGroups) return;
            CommitHistory();
            if (Preview.AssignGroup(selected, null))
            {
                Preview.SelectedTrack = track;
                CommitHistory();
            }
        });
        // Enabled when at least one target already belongs to a group.
        remove.IsEnabled = selected.Any(t => t.GroupId.HasValue);
        menu.Items.Add(remove);
        var copyToGroup = FixtureAction(DesktopText.Get("Dmx_CopyTimelineToGroup"), "\uE8C8");
        // Copying needs exactly one target, and it copies the clicked track, which in that case is
        // the single target.
        copyToGroup.IsEnabled = selected.Length == 1 && groups.Length > 0;
        foreach (var group in groups)
            copyToGroup.Items.Add(FixtureAction(group.Name, "\uE902",
                (_, _) => CopyFixtureIntoGroup(track, group)));
        menu.Items.Add(copyToGroup);
        var inheritTimeline = FixtureAction(DesktopText.Get("Dmx_InheritTimeline"), "\uE8AB", (_, _) =>
        {
            if (!CanEditGroups || !Confirm(DesktopText.Get("Dmx_InheritTimelineConfirm"), DesktopText.Get("Dmx_InheritTimeline"))) return;
            CommitHistory();
            if (Preview.InheritGroupTimeline(selected)) CommitHistory();
        });
        // Enabled only when every target has a group, since each inherits from its own group.
        inheritTimeline.IsEnabled = selected.All(t => t.GroupId.HasValue);
        menu.Items.Add(inheritTimeline);
    }

    private void CopyFixtureIntoGroup(DmxTimelineTrack fixture, DmxTimelineTrack group)
    {
        // Pending segment field edits are applied first, and the copy is abandoned if they cannot
        // be applied.
        if (!CanEditGroups || Preview.SelectedSegment is not null && !ApplySegmentProperties()) return;
        // A fixture with no segments of its own is described through its group's timeline. If it
        // has no group, source is null and the confirmation carries only the base message.
        var source = fixture.Segments.Count == 0
            ? Preview.Tracks.FirstOrDefault(t => t.IsGroup && fixture.GroupId == t.Id)
            : fixture;
        var message = DesktopText.Format("Dmx_CopyTimelineConfirm", group.Name);
        if (source is not null)
        {
            if (!source.IsGroup)
            {
                // Lists fixture segments that have no values a group can take, so the user knows
                // they will be skipped. Group sources skip this check.
                var skipped = source.Segments.Where(s =>
                    !DmxGroupTimelineCopy.HasCopyableValues(source, s)).Select(s => $"• {s.Name}").ToArray();
                if (skipped.Length != 0)
                    message += "\n\n" + DesktopText.Format("Dmx_GroupCopySkippedSegments", string.Join("\n", skipped));
            }
            var excluded = DmxGroupTimelineCopy.ExcludedFunctions(source);
            if (excluded.Length != 0) message += "\n\n" + DesktopText.Format("Dmx_GroupCopyExcluded", string.Join("\n", excluded.Select(f => $"• {f}")));
            if (source.Mode.Channels.Any(c => DmxGroupEvaluation.IsProfileEffect(c.Function)))
                message += "\n\n" + DesktopText.Get("Dmx_GroupEffectCompatibility");
        }
        if (!Confirm(message, DesktopText.Get("Dmx_CopyTimelineToGroup"))) return;
        CommitHistory();
        if (Preview.CopyFixtureTimelineToGroup(fixture, group))
        {
            CommitHistory();
            return;
        }
        // On failure, shows whatever text Preview.Status holds in a warning dialog, and no second
        // commit happens.
        new AppDialog(Preview.Status, DesktopText.Get("Dmx_CopyTimelineToGroup"),
            icon: MessageBoxImage.Warning) { Owner = this }.ShowDialog();
    }

    private void InitializeHistory()
    {
        ResetHistory();
        // Commits are skipped while a thumb is being dragged, so a whole drag becomes one undo
        // step.
        PreviewMouseDown += (_, _) => { if (_activeThumb is null) CommitHistory(); };
        // BeginInvoke defers the commit until the mouse-up or click has applied its change, so the
        // snapshot includes it.
        PreviewMouseUp += (_, _) => Dispatcher.BeginInvoke(() => { if (_activeThumb is null) CommitHistory(); });
        LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            // Focus moving from one editing input to another does not commit, so typing across
            // fields is not split into several steps.
            if (!IsEditingInput(Keyboard.FocusedElement as DependencyObject) && _activeThumb is null) CommitHistory();
        });
        PreviewKeyDown += History_KeyDown;
        // handledEventsToo is true, so clicks that other handlers already handled still commit.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => Dispatcher.BeginInvoke(CommitHistory)), true);
        // The timer refreshes button states, which depend on playback and on uncommitted edits
        // that raise no event here. It runs only while the window is open.
        _historyTimer.Tick += (_, _) => UpdateHistoryButtons();
        Loaded += (_, _) => _historyTimer.Start();
        Closed += (_, _) => _historyTimer.Stop();
    }

    private void ResetHistory()
    {
        _undoTimeline.Clear();
        _redoTimeline.Clear();
        _historyCurrent = Snapshot();
        UpdateHistoryButtons();
    }

    private void CommitHistory()
    {
        // An empty baseline means nothing has been snapshotted, and during a restore the rebuild
        // itself must not be recorded.
        if (_restoringHistory || _historyCurrent.Length == 0) return;
        var snapshot = Snapshot();
        if (snapshot == _historyCurrent) { UpdateHistoryButtons(); return; }
        _undoTimeline.Add(_historyCurrent);
        // The undo list keeps at most 100 entries by dropping the oldest.
        if (_undoTimeline.Count > 100) _undoTimeline.RemoveAt(0);
        _historyCurrent = snapshot;
        // A new change starts a new branch, so anything that was undone can no longer be redone.
        _redoTimeline.Clear();
        UpdateHistoryButtons();
    }

    /// <summary>
    /// Splitting needs no playback, exactly one selected segment and a playhead at least 0.1 s
    /// inside both ends. The 1e-8 tolerance absorbs floating-point error. For example, Start 2 and
    /// Duration 1 allow a playhead from 2.1 to 2.9.
    /// </summary>
    private bool CanSplit() =>
        _playbackCancellation is null && !_referencePlaying &&
        Preview.SelectionCount == 1 && Preview.SelectedSegment is { } segment &&
        Preview.PlaybackSeconds >= segment.Start + 0.1 - 0.00000001 &&
        Preview.PlaybackSeconds <= segment.Start + segment.Duration - 0.1 + 0.00000001;

    private void UpdateHistoryButtons()
    {
        var idle = _playbackCancellation is null && !_referencePlaying && _activeThumb is null;
        // Undo is also enabled for an uncommitted change, because RestoreHistory commits it first
        // and then undoes it.
        UndoTimelineButton.IsEnabled = idle && (_undoTimeline.Count > 0 || Snapshot() != _historyCurrent);
        // Redo requires no uncommitted change, since committing one would clear the redo list.
        RedoTimelineButton.IsEnabled = idle && _redoTimeline.Count > 0 && Snapshot() == _historyCurrent;
        SplitTimelineButton.IsEnabled = idle && CanSplit();
    }

    private void SplitTimeline_Click(object sender, RoutedEventArgs e)
    {
        if (!ApplySegmentProperties() || !CanSplit() || Preview.SelectedTrack is not { } track ||
            Preview.SelectedSegment is not { } first) return;
        CommitHistory();
        // Split returns the new second half, or null when no split happens. The new half then
        // becomes the selection.
        var second = DmxTimelineEditing.Split(track, first, Preview.PlaybackSeconds);
        if (second is null) return;
        Preview.SyncSegmentTiming();
        Preview.SelectedSegment = second;
        Preview.RefreshTimeline();
        CommitHistory();
    }

    private void UndoTimeline_Click(object sender, RoutedEventArgs e) => RestoreHistory(redo: false);
    private void RedoTimeline_Click(object sender, RoutedEventArgs e) => RestoreHistory(redo: true);

    private void RestoreHistory(bool redo)
    {
        // Restoring is refused during playback or a thumb drag, or when pending segment fields
        // cannot be applied.
        if (_playbackCancellation is not null || _referencePlaying || _activeThumb is not null || Preview.HasSegment && !ApplySegmentProperties()) return;
        // Unsaved edits are committed first so they can be undone. When redoing, such a commit
        // clears the redo list and the next check returns.
        CommitHistory();
        var source = redo ? _redoTimeline : _undoTimeline;
        var target = redo ? _undoTimeline : _redoTimeline;
        if (source.Count == 0) return;
        // Each deserialized value gets its rules, color presets and inherit flag from the channel
        // at the same offset in its track's mode. Values with no matching channel are left
        // unchanged.
        var document = JsonSerializer.Deserialize<DmxTimelineDocument>(source[^1])!;
        foreach (var track in document.Tracks)
        foreach (var segment in track.Segments)
        foreach (var value in segment.Values)
        {
            var channel = track.Mode.Channels.FirstOrDefault(c => c.Offset == value.Offset);
            if (channel is null) continue;
            value.Rules = [.. channel.Rules.Select(r => r.Copy())];
            value.ColorPresets = [.. channel.ColorPresets];
            value.CanInherit = track.GroupId.HasValue || track.IsGroup;
        }
        // The selection is remembered by index because the restored tracks and segments are new
        // objects.
        var trackIndex = Preview.SelectedTrack is null ? -1 : Preview.Tracks.IndexOf(Preview.SelectedTrack);
        var segmentIndex = Preview.SelectedSegment is not null && Preview.SelectedTrack is not null
            ? Preview.SelectedTrack.Segments.IndexOf(Preview.SelectedSegment) : -1;
        _restoringHistory = true;
        try
        {
            // The baseline moves to the opposite list, and the restored entry is taken off its own
            // list.
            target.Add(_historyCurrent);
            source.RemoveAt(source.Count - 1);
            Preview.SelectedTrack = null;
            Preview.Tracks.Clear();
            foreach (var track in document.Tracks) Preview.Tracks.Add(track);
            Preview.Name = document.Name;
            Preview.Loop = document.Loop;
            // An index of -1 becomes 0, so with no previous selection the first track is chosen.
            // An out-of-range segment index falls back to the last segment.
            Preview.SelectedTrack = Preview.Tracks.ElementAtOrDefault(Math.Max(0, trackIndex));
            Preview.SelectedSegment = Preview.SelectedTrack?.Segments.ElementAtOrDefault(Math.Max(0, segmentIndex))
                ?? Preview.SelectedTrack?.Segments.LastOrDefault();
            // The reference video is reloaded only when the restored path differs.
            if (_referenceVideoPath != document.ReferenceVideoPath) LoadReferenceVideo(document.ReferenceVideoPath);
            Preview.RefreshTimeline();
            Preview.SyncSegmentTiming();
            // The baseline is taken again from the rebuilt state so later comparisons match what
            // Snapshot now produces.
            _historyCurrent = Snapshot();
            Preview.Status = redo ? DesktopText.Get("UI_Change_redone_2661c916") : DesktopText.Get("UI_Change_undone_a31e4ded");
        }
        finally
        {
            // The restore flag is always cleared, even if rebuilding throws, so commits do not
            // stay blocked.
            _restoringHistory = false;
            UpdateHistoryButtons();
        }
    }

    private void History_KeyDown(object sender, KeyEventArgs e)
    {
        // Auto-repeat is ignored so holding a key does not undo many steps. Text inputs keep their
        // own undo.
        if (IsSharedReadOnly || e.Handled || e.IsRepeat || IsEditingInput(Keyboard.FocusedElement as DependencyObject)) return;
        // Only exactly Ctrl+Z or Ctrl+Y count, so Ctrl+Shift+Z does nothing here.
        var redo = Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Y;
        if (!redo && !(Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z)) return;
        RestoreHistory(redo);
        e.Handled = true;
    }

    private void TimelinePan_QueryCursor(object sender, QueryCursorEventArgs e)
    {
        if (!_isPanning && !CanPanTimeline(e.OriginalSource as DependencyObject)) return;
        e.Cursor = _isPanning ? TimelineCursors.Grabbing : TimelineCursors.Grab;
        e.Handled = true;
    }

    internal bool CanPanTimeline(DependencyObject? source)
    {
        // Walks up from the hit element. Reaching TimelineScroll first means empty timeline space
        // can pan. Reaching a header, ruler, waveform, thumb, scrollbar, button or segment first
        // blocks panning, and so does an element outside the timeline.
        for (var item = source; item is not null; item = DependencyTree.GetParent(item))
        {
            if (ReferenceEquals(item, TimelineScroll))
                return true;
            if (item is FrameworkElement { Tag: "FixtureHeader" } || Equals(item, RulerHost) || Equals(item, WaveformRow)
                || item is Thumb or ScrollBar or ButtonBase || item is FrameworkElement { DataContext: DmxTimelineSegment })
                return false;
        }

        return false;
    }

    private void TimelinePan_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only records where a plain press began. Panning waits for movement, so ordinary clicks
        // still reach their handlers.
        if (!CanPanTimeline(e.OriginalSource as DependencyObject) || Keyboard.Modifiers != ModifierKeys.None)
            return;
        _panOrigin = e.GetPosition(TimelineScroll);
        _panHorizontal = TimelineScroll.HorizontalOffset;
        _panVertical = TimelineScroll.VerticalOffset;
    }

    private void TimelinePan_MouseMove(object sender, MouseEventArgs e)
    {
        if (_panOrigin is not { } origin)
            return;
        // The button was released without a MouseUp arriving here, so the pan ends.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndTimelinePan();
            return;
        }
        var delta = e.GetPosition(TimelineScroll) - origin;
        if (!_isPanning)
        {
            // Panning begins only when movement reaches the system drag distance on at least one
            // axis.
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            if (!TimelineScroll.CaptureMouse())
            {
                EndTimelinePan();
                return;
            }
            _isPanning = true;
            TimelineScroll.Cursor = TimelineCursors.Grabbing;
            TimelineScroll.ForceCursor = true;
        }
        PanTimelineBy(delta);
        e.Handled = true;
    }

    internal void PanTimelineBy(Vector delta)
    {
        // The offset is the start offset minus the total movement, not a running sum, so the
        // content follows the pointer. For example, dragging right 50 px from offset 300 gives
        // 250.
        TimelineScroll.ScrollToHorizontalOffset(_panHorizontal - delta.X);
        TimelineScroll.ScrollToVerticalOffset(_panVertical - delta.Y);
    }

    private void TimelinePan_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // The release is swallowed only after a real pan, so a plain click passes through.
        if (_isPanning)
            e.Handled = true;
        EndTimelinePan();
    }

    private void TimelinePan_LostCapture(object sender, MouseEventArgs e)
    {
        // Lost-capture events bubbling up from children are ignored; only the scroll viewer losing
        // capture ends the pan.
        if (ReferenceEquals(e.OriginalSource, TimelineScroll))
            EndTimelinePan();
    }

    private void EndTimelinePan()
    {
        _panOrigin = null;
        _isPanning = false;
        // Removes the local cursor values set when the pan started.
        TimelineScroll.ClearValue(CursorProperty);
        TimelineScroll.ClearValue(ForceCursorProperty);
        if (TimelineScroll.IsMouseCaptured)
            TimelineScroll.ReleaseMouseCapture();
    }

    private bool SelectSegmentForEditing(DmxTimelineSegment segment)
    {
        if (_playbackCancellation is not null)
            return false;
        // Typed start and duration text is pushed into the bindings first, so validation sees the
        // latest input.
        SegmentStartInput.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        SegmentDurationInput.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (Validation.GetHasError(SegmentStartInput) || Validation.GetHasError(SegmentDurationInput))
        {
            Preview.Status = DesktopText.Get("UI_Correct_the_segment_timing_before_e14b4d9a");
            return false;
        }
        // The current segment is applied before another is selected, and the selection stops if
        // that fails.
        if (Preview.HasSegment && !Preview.ApplySegment())
            return false;
        var modifiers = Keyboard.Modifiers;
        // Passes whether Ctrl and Shift are held when the segment is selected.
        if (!Preview.SelectSegment(
                segment,
                modifiers.HasFlag(ModifierKeys.Control),
                modifiers.HasFlag(ModifierKeys.Shift)))
            return false;
        TrackList.Focus();
        SegmentInspector.ScrollToTop();
        return true;
    }

}
