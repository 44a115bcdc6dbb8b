/*
 * Handles the DMX editor's fixture group menus, its timeline undo/redo history, segment splitting,
 * drag-panning of the timeline and segment selection. History compares the string from Snapshot()
 * with the _historyCurrent baseline, and CommitHistory pushes the old baseline onto the undo list
 * whenever the two differ. Edits call CommitHistory once before and once after a change, so
 * unsaved prior work and the edit itself become separate undo steps. Window-wide mouse, focus, key
 * and button-click handlers also commit, and a timer keeps the Undo, Redo and Split buttons
 * current. RestoreHistory deserializes a stored snapshot and rebuilds Preview's tracks, with
 * _restoringHistory set so that no commit runs during the rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using SoundBoard.App.Helpers;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views;
public partial class DmxEditorWindow
{
    private void PopulateFixtureGroupMenu(ContextMenu menu, DmxTimelineTrack track)
    {
        // ToArray copies the matches first, because removing items while enumerating menu.Items
        // directly would modify the collection being iterated.
        foreach (var item in menu.Items.OfType<MenuItem>().Where(item => Equals(item.Tag, "GroupAction")).ToArray())
            menu.Items.Remove(item);
        // A group track gets a single submenu for pulling a fixture's timeline into it, and the
        // submenu is disabled when no fixture tracks exist.
        if (track.IsGroup)
        {
            var add = FixtureAction(DesktopText.Get("Dmx_InheritFromFixture"), "\uE8AB");
            foreach (var fixture in Preview.Tracks.Where(t => !t.IsGroup))
                add.Items.Add(FixtureAction(fixture.Name, "\uE793", (_, _) => CopyFixtureIntoGroup(fixture, track)));
            add.IsEnabled = add.Items.Count > 0;
            menu.Items.Add(add);
            return;
        }
        var selected = Preview.VisibleTracks.Where(t => t.IsFixtureSelected && !t.IsGroup).ToArray();
        // The action covers the visible fixture selection only if the clicked track belongs to it.
        // For example, right-clicking an unselected fixture while three others are selected
        // affects just the clicked one.
        if (!selected.Contains(track)) selected = [track];
        var assign = FixtureAction(DesktopText.Get("Dmx_MoveToGroup"), "\uE8DE");
        var groups = Preview.Tracks.Where(t => t.IsGroup).ToArray();
        foreach (var group in groups) assign.Items.Add(FixtureAction(group.Name, "\uE902", (_, _) =>
        {
            if (!CanEditGroups) return;
            // Committing before the change keeps earlier unsaved edits as their own undo step. The
            // second commit runs only when AssignGroup reports a change.
            CommitHistory();
            if (Preview.AssignGroup(selected, group))
            {
                Preview.SelectedTrack = track;
                CommitHistory();
            }
        }));
        assign.IsEnabled = groups.Length > 0;
        menu.Items.Add(assign);
        var clear = FixtureAction(DesktopText.Get("Dmx_RemoveFromGroup"), "\uE8F2", (_, _) =>
        {
            if (!CanEditGroups) return;
            CommitHistory();
            if (Preview.AssignGroup(selected, null))
            {
                Preview.SelectedTrack = track;
                CommitHistory();
            }
        });
        // Removal is offered when at least one affected fixture currently has a group.
        clear.IsEnabled = selected.Any(t => t.GroupId != null);
        menu.Items.Add(clear);
        var copy = FixtureAction(DesktopText.Get("Dmx_CopyTimelineToGroup"), "\uE8C8");
        // Copying needs exactly one affected fixture and at least one group to copy into.
        copy.IsEnabled = selected.Length == 1 && groups.Length > 0;
        foreach (var group in groups)
            copy.Items.Add(FixtureAction(group.Name, "\uE902", (_, _) => CopyFixtureIntoGroup(track, group)));
        menu.Items.Add(copy);
        var inherit = FixtureAction(DesktopText.Get("Dmx_InheritTimeline"), "\uE8AB", (_, _) =>
        {
            if (!CanEditGroups ||
                !Confirm(DesktopText.Get("Dmx_InheritTimelineConfirm"),
                    DesktopText.Get("Dmx_InheritTimeline"))) return;
            CommitHistory();
            if (Preview.InheritGroupTimeline(selected)) CommitHistory();
        });
        // Inheriting needs every affected fixture to belong to a group, and the handler asks for
        // confirmation before changing anything.
        inherit.IsEnabled = selected.All(t => t.GroupId != null);
        menu.Items.Add(inherit);
    }

    private void CopyFixtureIntoGroup(DmxTimelineTrack fixture, DmxTimelineTrack group)
    {
        // Pending inspector edits on the selected segment are applied first. If applying them
        // fails, the copy is abandoned.
        if (!CanEditGroups || Preview.SelectedSegment != null && !ApplySegmentProperties()) return;
        // A fixture with no segments of its own is described using its group's timeline. If it has
        // no group, source is null and only the basic confirmation text is shown.
        var source = fixture.Segments.Count == 0
            ? Preview.Tracks.FirstOrDefault(t => t.IsGroup && t.Id == fixture.GroupId)
            : fixture;
        var message = DesktopText.Format("Dmx_CopyTimelineConfirm", group.Name);
        if (source != null)
        {
            if (!source.IsGroup)
            {
                // For a fixture source, this lists the segments whose values cannot be copied so
                // the user sees them before confirming.
                var skipped = source.Segments.Where(s => !DmxGroupTimelineCopy.HasCopyableValues(source, s))
                    .Select(s => "• " + s.Name).ToArray();
                if (skipped.Length > 0)
                    message += "\n\n" + DesktopText.Format("Dmx_GroupCopySkippedSegments", string.Join("\n", skipped));
            }
            var excluded = DmxGroupTimelineCopy.ExcludedFunctions(source);
            if (excluded.Length > 0) message += "\n\n" + DesktopText.Format("Dmx_GroupCopyExcluded",
                string.Join("\n", excluded.Select(f => "• " + f)));
            if (source.Mode.Channels.Any(c => DmxGroupEvaluation.IsProfileEffect(c.Function)))
                message += "\n\n" + DesktopText.Get("Dmx_GroupEffectCompatibility");
        }
        if (!Confirm(message, DesktopText.Get("Dmx_CopyTimelineToGroup"))) return;
        CommitHistory();
        // If the copy fails, Preview.Status is shown in a warning dialog.
        if (Preview.CopyFixtureTimelineToGroup(fixture, group)) CommitHistory();
        else new AppDialog(Preview.Status, DesktopText.Get("Dmx_CopyTimelineToGroup"), MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Mouse-up, focus-loss and click commits are queued through BeginInvoke so that bindings and
    /// handlers finish before the snapshot is taken. Every commit is skipped while a thumb drag is
    /// active. The click handler is registered with handledEventsToo set to true, so buttons that
    /// mark the click handled still commit.
    /// </summary>
    private void InitializeHistory()
    {
        ResetHistory();
        PreviewMouseDown += (_, _) =>
        {
            if (_activeThumb == null) CommitHistory();
        };
        PreviewMouseUp += (_, _) =>
            Dispatcher.BeginInvoke(() =>
            {
                if (_activeThumb == null) CommitHistory();
            });
        LostKeyboardFocus += (_, _) =>
            Dispatcher.BeginInvoke(() =>
            {
                if (!IsEditingInput(Keyboard.FocusedElement as DependencyObject) && _activeThumb == null) CommitHistory();
            });
        PreviewKeyDown += History_KeyDown;
        AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((_, _) =>
            Dispatcher.BeginInvoke((Action)CommitHistory)), true);
        _historyTimer.Tick += (_, _) => UpdateHistoryButtons();
        // The button-refresh timer runs only while the window is loaded and open.
        Loaded += (_, _) => _historyTimer.Start();
        Closed += (_, _) => _historyTimer.Stop();
    }

    /// <summary>
    /// Both lists are cleared and the current state becomes the baseline, so the first edit after a
    /// reset becomes the first undo step.
    /// </summary>
    private void ResetHistory()
    {
        _undoTimeline.Clear();
        _redoTimeline.Clear();
        _historyCurrent = Snapshot();
        UpdateHistoryButtons();
    }

    private void CommitHistory()
    {
        // Nothing is recorded while a restore is in progress or while there is no baseline
        // snapshot yet.
        if (_restoringHistory || _historyCurrent.Length == 0) return;
        var value = Snapshot();
        if (value == _historyCurrent)
        {
            UpdateHistoryButtons();
            return;
        }
        _undoTimeline.Add(_historyCurrent);
        // The undo list is capped at 100 entries; the oldest is dropped first.
        if (_undoTimeline.Count > 100) _undoTimeline.RemoveAt(0);
        _historyCurrent = value;
        // A new change makes the redo entries unreachable, so they are discarded.
        _redoTimeline.Clear();
        UpdateHistoryButtons();
    }

    private bool CanSplit()
    {
        if (_playbackCancellation != null || _referencePlaying || Preview.SelectionCount != 1 || Preview.SelectedSegment is not { } segment) return false;
        // Splitting requires the playhead to be at least 0.1 s inside both ends of the segment,
        // with 1e-8 of tolerance for rounding. For a segment starting at 2 with duration 1, the
        // playhead must be between 2.1 and 2.9.
        return Preview.PlaybackSeconds >= segment.Start + 0.1 - 1e-8
               && Preview.PlaybackSeconds <= segment.Start + segment.Duration - 0.1 + 1e-8;
    }

    private void UpdateHistoryButtons()
    {
        var idle = _playbackCancellation == null && !_referencePlaying && _activeThumb == null;
        // Undo is also enabled for uncommitted changes, because RestoreHistory commits them first
        // and can then undo them. Redo is enabled only while nothing has changed since the
        // baseline, since a commit would clear the redo list.
        UndoTimelineButton.IsEnabled = idle && (_undoTimeline.Count > 0 || Snapshot() != _historyCurrent);
        RedoTimelineButton.IsEnabled = idle && _redoTimeline.Count > 0 && Snapshot() == _historyCurrent;
        SplitTimelineButton.IsEnabled = idle && CanSplit();
    }

    private void SplitTimeline_Click(object sender, RoutedEventArgs e)
    {
        if (!ApplySegmentProperties() || !CanSplit() || Preview.SelectedTrack is not { } track || Preview.SelectedSegment is not { } source) return;
        CommitHistory();
        // A null result leaves the timeline unsplit. The commit made before the split still
        // stands.
        var segment = DmxTimelineEditing.Split(track, source, Preview.PlaybackSeconds);
        if (segment == null) return;
        Preview.SyncSegmentTiming();
        Preview.SelectedSegment = segment;
        Preview.RefreshTimeline();
        CommitHistory();
    }

    private void UndoTimeline_Click(object sender, RoutedEventArgs e) => RestoreHistory(false);
    private void RedoTimeline_Click(object sender, RoutedEventArgs e) => RestoreHistory(true);

    private void RestoreHistory(bool redo)
    {
        // The earlier commit captures any pending edit first, so that edit is undoable and clears
        // redo before the restore proceeds.
        if (_playbackCancellation != null || _referencePlaying || _activeThumb != null || Preview.HasSegment && !ApplySegmentProperties()) return;
        CommitHistory();
        var source = redo ? _redoTimeline : _undoTimeline;
        var destination = redo ? _undoTimeline : _redoTimeline;
        if (source.Count == 0) return;
        // The most recent entry of the source list is the state being restored.
        var document = System.Text.Json.JsonSerializer.Deserialize<DmxTimelineDocument>(source[^1])!;
        foreach (var track in document.Tracks)
            foreach (var segment in track.Segments)
                foreach (var value in segment.Values)
                {
                    // Rules and colour presets are copied back from the track's channel with the
                    // same offset, and CanInherit and IsGroupStrobe are recomputed from the track.
                    // Values whose offset has no matching channel are left as deserialized.
                    var live = track.Mode.Channels.FirstOrDefault(c => c.Offset == value.Offset);
                    if (live == null) continue;
                    value.Rules = live.Rules.Select(r => r.Copy()).ToList();
                    value.ColorPresets = live.ColorPresets.ToList();
                    value.CanInherit = track.GroupId != null || track.IsGroup;
                    value.IsGroupStrobe = track.IsGroup && value.Function == "Strobe";
                }
        // Selection is remembered by position. After the rebuild the same indexes are reselected,
        // with -1 clamped to the first item and a missing segment index falling back to the
        // track's last segment.
        var fixtureIndex = Preview.SelectedTrack == null ? -1 : Preview.Tracks.IndexOf(Preview.SelectedTrack);
        var segmentIndex = Preview.SelectedSegment == null ? -1 : Preview.SelectedTrack?.Segments.IndexOf(Preview.SelectedSegment) ?? -1;
        _restoringHistory = true;
        try
        {
            // The state being left moves to the opposite list, so undo and redo mirror each other.
            destination.Add(_historyCurrent);
            source.RemoveAt(source.Count - 1);
            Preview.SelectedTrack = null;
            Preview.Tracks.Clear();
            foreach (var track in document.Tracks) Preview.Tracks.Add(track);
            Preview.Name = document.Name;
            Preview.Loop = document.Loop;
            Preview.SelectedTrack = Preview.Tracks.ElementAtOrDefault(Math.Max(0, fixtureIndex));
            Preview.SelectedSegment = Preview.SelectedTrack?.Segments.ElementAtOrDefault(Math.Max(0, segmentIndex))
                                      ?? Preview.SelectedTrack?.Segments.LastOrDefault();
            if (_referenceVideoPath != document.ReferenceVideoPath) LoadReferenceVideo(document.ReferenceVideoPath);
            Preview.RefreshTimeline();
            Preview.SyncSegmentTiming();
            // The baseline is retaken from the rebuilt preview, so the next comparison matches
            // what Snapshot() now returns.
            _historyCurrent = Snapshot();
            Preview.Status = redo ? DesktopText.Get("UI_Change_redone_2661c916") : DesktopText.Get("UI_Change_undone_a31e4ded");
        }
        finally
        {
            // Running this in finally means the flag is cleared even if the rebuild throws;
            // otherwise every later commit would be blocked.
            _restoringHistory = false;
            UpdateHistoryButtons();
        }
    }

    private void History_KeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Z and Ctrl+Y act only when Control is the sole modifier, the key is not
        // auto-repeating and no text input has focus.
        if (IsSharedReadOnly || e.Handled || e.IsRepeat || IsEditingInput(Keyboard.FocusedElement as DependencyObject)) return;
        var control = Keyboard.Modifiers == ModifierKeys.Control;
        if (control && e.Key is Key.Z or Key.Y)
        {
            RestoreHistory(e.Key == Key.Y);
            e.Handled = true;
        }
    }

    private void TimelinePan_QueryCursor(object? sender, QueryCursorEventArgs e)
    {
        // The grab cursor is forced only while panning or over an area where panning can start.
        if (!_isPanning && !CanPanTimeline(e.OriginalSource as DependencyObject)) return;
        e.Cursor = _isPanning ? TimelineCursors.Grabbing : TimelineCursors.Grab;
        e.Handled = true;
    }

    internal bool CanPanTimeline(DependencyObject? source)
    {
        // The search walks up from the hit element, and whichever is met first decides. Headers,
        // the ruler, the waveform, thumbs, scrollbars, buttons and segments block panning.
        // Reaching TimelineScroll allows it, and running out of parents returns false.
        for (var item = source; item != null; item = DependencyTree.GetParent(item))
        {
            if (item == TimelineScroll) return true;
            if (item is FrameworkElement { Tag: "FixtureHeader" } || item == RulerHost || item == WaveformRow ||
                item is Thumb or ScrollBar or ButtonBase || item is FrameworkElement { DataContext: DmxTimelineSegment }) return false;
        }
        return false;
    }

    private void TimelinePan_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only the origin and scroll offsets are recorded here. The mouse is not captured yet, so
        // plain clicks still reach their targets.
        if (!CanPanTimeline(e.OriginalSource as DependencyObject) || Keyboard.Modifiers != ModifierKeys.None) return;
        _panOrigin = e.GetPosition(TimelineScroll);
        _panHorizontal = TimelineScroll.HorizontalOffset;
        _panVertical = TimelineScroll.VerticalOffset;
    }

    private void TimelinePan_MouseMove(object sender, MouseEventArgs e)
    {
        if (_panOrigin is not { } origin) return;
        // Losing the button without a mouse-up event ends the pan.
        if (e.LeftButton != MouseButtonState.Pressed) { EndTimelinePan(); return; }
        var delta = e.GetPosition(TimelineScroll) - origin;
        if (!_isPanning)
        {
            // Panning starts only once the pointer passes the system drag distance on either axis.
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            if (!TimelineScroll.CaptureMouse()) { EndTimelinePan(); return; }
            _isPanning = true;
            TimelineScroll.Cursor = TimelineCursors.Grabbing;
            TimelineScroll.ForceCursor = true;
        }
        PanTimelineBy(delta);
        e.Handled = true;
    }

    internal void PanTimelineBy(Vector delta)
    {
        // Offsets are measured from the pan start, so content follows the pointer. Dragging 50 px
        // right from a horizontal offset of 200 scrolls to 150.
        TimelineScroll.ScrollToHorizontalOffset(_panHorizontal - delta.X);
        TimelineScroll.ScrollToVerticalOffset(_panVertical - delta.Y);
    }

    private void TimelinePan_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // The mouse-up is swallowed only after a real pan, so an ordinary click passes through.
        if (_isPanning) e.Handled = true;
        EndTimelinePan();
    }

    private void TimelinePan_LostCapture(object sender, MouseEventArgs e)
    {
        // Only the scroll viewer's own capture loss ends a pan; capture changes from its children
        // are ignored.
        if (ReferenceEquals(e.OriginalSource, TimelineScroll)) EndTimelinePan();
    }

    private void EndTimelinePan()
    {
        _panOrigin = null;
        _isPanning = false;
        TimelineScroll.ClearValue(CursorProperty);
        TimelineScroll.ClearValue(ForceCursorProperty);
        if (TimelineScroll.IsMouseCaptured) TimelineScroll.ReleaseMouseCapture();
    }

    private bool SelectSegmentForEditing(DmxTimelineSegment segment)
    {
        if (_playbackCancellation != null) return false;
        // Pending text in the timing boxes is pushed into the bindings first, so validation errors
        // surface before the selection changes.
        SegmentStartInput.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        SegmentDurationInput.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (Validation.GetHasError(SegmentStartInput) || Validation.GetHasError(SegmentDurationInput))
        {
            Preview.Status = DesktopText.Get("UI_Correct_the_segment_timing_before_e14b4d9a");
            return false;
        }
        if (Preview.HasSegment && !Preview.ApplySegment()) return false;
        var modifiers = Keyboard.Modifiers;
        // Control and Shift are passed along so that SelectSegment can extend or toggle the
        // selection. A false result leaves focus and the inspector scroll position unchanged.
        if (!Preview.SelectSegment(segment, modifiers.HasFlag(ModifierKeys.Control), modifiers.HasFlag(ModifierKeys.Shift))) return false;
        TrackList.Focus();
        SegmentInspector.ScrollToTop();
        return true;
    }
}
