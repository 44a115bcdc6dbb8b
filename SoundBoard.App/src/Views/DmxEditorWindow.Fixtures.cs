/*
 * Manages the fixture rows of the DMX timeline editor: selecting them, dragging them into or out
 * of groups, and adding or expanding groups. Header clicks go through SelectFixtureRows, where
 * Ctrl toggles a row and Shift selects a range from a stored anchor. Pressing an already-selected
 * row keeps the multi-selection so it can be dragged, and reduces the selection to that row only
 * on mouse-up. Moving past the system drag threshold starts a drag carrying a FixtureDragPayload.
 * DragOver and Drop both ask TryFixtureDrop for the target group, and Drop applies it through
 * Preview.AssignGroup. Edits first flush any pending segment properties with
 * ApplySegmentProperties and stop if that fails.
 */
using Microsoft.Win32;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;
using SoundBoard.Auth;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using Microsoft.Extensions.DependencyInjection;

namespace SoundBoard.App.Views;

public partial class DmxEditorWindow : Window
{
    /// <summary>
    /// Carries the dragged non-group tracks together with the window that started the drag, so
    /// TryFixtureDrop can refuse payloads from another editor window.
    /// </summary>
    internal sealed class FixtureDragPayload(DmxEditorWindow owner, DmxTimelineTrack[] tracks)
    {
        public DmxEditorWindow Owner { get; } = owner;
        public DmxTimelineTrack[] Tracks { get; } = tracks;
    }

    /// <summary>
    /// Anchor for Shift range selection; set by plain or Ctrl clicks, by range fallbacks and by the
    /// mouse-up collapse.
    /// </summary>
    private DmxTimelineTrack? _fixtureSelectionAnchor;
    /// <summary>
    /// Press position in TimelineScroll coordinates; null when no drag may start, cleared on
    /// release or once a drag begins.
    /// </summary>
    private Point? _fixtureDragOrigin;
    private DmxTimelineTrack? _fixtureDragSource;
    /// <summary>
    /// True after a plain click on an already-selected row; mouse-up then narrows the selection to
    /// that row, unless a drag started first and cleared it.
    /// </summary>
    private bool _collapseFixtureSelection;

    private readonly List<string> _undoTimeline = [];
    private readonly List<string> _redoTimeline = [];
    private string _historyCurrent = "";
    private bool _restoringHistory;
    private readonly DispatcherTimer _historyTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    private Thumb? _activeThumb;
    private DmxTimelineSegment? _dragSegment;
    private DmxTimelineTrack? _dragTrack;
    private FrameworkElement? _dragLane;
    private Point _dragOrigin;
    private double _originalStart;
    private double _originalDuration;
    private double _originalScroll;
    private string _dragKind = "";
    private bool _segmentMoved;
    private double _cursorOrigin;
    private double _cursorMouseOrigin;
    private Point? _panOrigin;
    private double _panHorizontal;
    private double _panVertical;
    private bool _isPanning;

    private readonly DispatcherTimer _keepAliveTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private bool _keepAliveBusy;
    private bool _livePreview;
    private DmxTimelineSegment? _keyframeLiveState;

    private readonly CancellationTokenSource _playbackLifetime = new();
    private readonly EspNetworkMonitor _editorNetwork = App.Services.GetRequiredService<EspNetworkMonitor>();
    private readonly DispatcherTimer _usbDiscoveryTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private CancellationTokenSource? _usbDiscoveryLifetime;
    private readonly DispatcherTimer _playbackTimer = new() { Interval = TimeSpan.FromMilliseconds(25) };
    private CancellationTokenSource? _playbackCancellation;
    private DmxTimelinePlayer? _player;
    private bool _paused;
    private bool _closeAfterPlayback;
    private bool _confirmingPlaybackClose;

    private bool _canPauseTimeline;
    private double _previewRate;
    private DmxTimelineSegment? _propertyClipboard;
    private DmxModeDraft? _propertyClipboardMode;
    private bool _ignoreCursorFocusCommit;
    private DmxTimelineSegment? _propertyCopySource;

    private void EspDevices_Click(object sender, RoutedEventArgs e)
    {
        // While playback is running, the devices dialog is not opened.
        if (_playbackCancellation != null)
            return;
        new DmxDevicesWindow(new EspDmxDeviceService(), _library) { Owner = this }.ShowDialog();
    }

    private DmxVideoReferenceWindow? _referenceVideo;
    private string? _referenceVideoPath;
    private readonly Stopwatch _referenceClock = new();
    private double _referenceStart;
    private bool _referencePlaying;
    private bool _offlinePreview;
    private bool _referencePaused;
    private bool _referenceSeeking;
    private CancellationTokenSource? _waveformCancellation;
    /// <summary>
    /// Group edits are blocked for shared read-only timelines, during playback or reference
    /// playback, and while a segment thumb is being dragged.
    /// </summary>
    private bool CanEditGroups => !IsSharedReadOnly && _playbackCancellation == null && !_referencePlaying && _activeThumb == null;

    private void AddGroup_Click(object sender, RoutedEventArgs e)
    {
        // Pending segment edits are applied first; if they are rejected, no group is added.
        if (!CanEditGroups || (Preview.SelectedSegment != null && !ApplySegmentProperties()))
            return;
        // CommitHistory runs both before and after the change, bracketing it.
        CommitHistory();
        Preview.AddGroup();
        LoadFixtureSelection();
        CommitHistory();
    }

    private void ExpandGroup_Click(object sender, RoutedEventArgs e)
    {
        // Only group rows respond; a member row's button is ignored.
        if ((sender as FrameworkElement)?.DataContext is not DmxTimelineTrack group || !group.IsGroup)
            return;
        if (Preview.SelectedSegment != null && !ApplySegmentProperties())
            return;
        // If a member of this group is selected, selection moves to the group row before it is
        // toggled.
        if (Preview.SelectedTrack?.GroupId == group.Id)
            Preview.SelectedTrack = group;
        group.IsExpanded = !group.IsExpanded;
        // Marked handled so the header click handler does not also process this press.
        e.Handled = true;
    }

    private void FixtureHeader_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DmxTimelineTrack track)
            return;
        // Walks up from the clicked element toward the header; any button on the way owns the
        // click, so row selection is skipped.
        for (var element = e.OriginalSource as DependencyObject; element != null && element != sender; element = DependencyTree.GetParent(element))
            if (element is ButtonBase)
                return;
        if (Preview.SelectedSegment != null && !ApplySegmentProperties())
        {
            e.Handled = true;
            return;
        }
        var toggle = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var range = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        _fixtureDragOrigin = e.GetPosition(TimelineScroll);
        _fixtureDragSource = track;
        // A plain click on a selected row keeps the current selection for a possible drag; the
        // selection is narrowed in FixtureHeader_MouseUp.
        _collapseFixtureSelection = !toggle && !range && track.IsFixtureSelected;
        if (_collapseFixtureSelection)
        {
            Preview.SelectedTrack = track;
            e.Handled = true;
            return;
        }
        SelectFixtureRows(track, toggle, range);
        e.Handled = true;
    }

    internal void SelectFixtureRows(DmxTimelineTrack track, bool toggle, bool range)
    {
        // Without Ctrl, every track is deselected first, so the click replaces the selection.
        if (!toggle)
            foreach (var item in Preview.Tracks)
                item.IsFixtureSelected = false;
        if (range && _fixtureSelectionAnchor != null)
        {
            // Range uses visible order. Example: anchor at index 2 and click at index 5 gives
            // Skip(2).Take(4), selecting rows 2 to 5 except groups; the anchor stays put so
            // further Shift clicks extend from it.
            var from = Preview.VisibleTracks.IndexOf(_fixtureSelectionAnchor);
            var to = Preview.VisibleTracks.IndexOf(track);
            if (from >= 0 && to >= 0)
                foreach (var item in Preview.VisibleTracks.Skip(Math.Min(from, to)).Take(Math.Abs(from - to) + 1).Where(t => !t.IsGroup))
                    item.IsFixtureSelected = true;
            else
            {
                // If either end is not visible, the range falls back to selecting just the clicked
                // row and makes it the anchor.
                track.IsFixtureSelected = !track.IsGroup;
                _fixtureSelectionAnchor = track;
            }
        }
        else
        {
            // Group rows are never marked selected; with Ctrl a fixture row flips its state,
            // otherwise it becomes selected.
            track.IsFixtureSelected = !track.IsGroup && (!toggle || !track.IsFixtureSelected);
            _fixtureSelectionAnchor = track;
        }
        // SelectedTrack follows the clicked row even when it is a group or was just deselected.
        Preview.SelectedTrack = track;
    }

    private void FixtureHeader_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only a click that did not turn into a drag reaches here with the flag still set, since
        // starting a drag clears it.
        if (_collapseFixtureSelection && _fixtureDragSource is { } source)
        {
            foreach (var track in Preview.Tracks)
                track.IsFixtureSelected = ReferenceEquals(track, source) && !track.IsGroup;
            _fixtureSelectionAnchor = source;
        }
        _fixtureDragOrigin = null;
        _fixtureDragSource = null;
        _collapseFixtureSelection = false;
    }

    private void FixtureHeader_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _fixtureDragOrigin = null;
            return;
        }
        // Drags start only from a non-group row pressed in this window while group editing is
        // allowed.
        if (_fixtureDragOrigin is not { } start || _fixtureDragSource is not { IsGroup: false } source || !CanEditGroups)
            return;
        var delta = e.GetPosition(TimelineScroll) - start;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var tracks = Preview.VisibleTracks.Where(t => t.IsFixtureSelected && !t.IsGroup).ToArray();
        // The pressed row must be part of the selection; a Ctrl click that just deselected it does
        // not start a drag.
        if (!tracks.Contains(source))
            return;
        // Clearing these before DoDragDrop, which blocks until the drop ends, stops a second drag
        // from starting and stops mouse-up from narrowing the selection.
        _fixtureDragOrigin = null;
        _collapseFixtureSelection = false;
        EndTimelinePan();
        try
        {
            DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(FixtureDragPayload), new FixtureDragPayload(this, tracks)), DragDropEffects.Move);
        }
        finally
        {
            // Runs whether the drag is dropped or cancelled, so no row stays highlighted.
            ClearFixtureDropHighlight();
            _fixtureDragSource = null;
        }
        e.Handled = true;
    }

    private bool TryFixtureDrop(DragEventArgs e, out FixtureDragPayload? payload, out DmxTimelineTrack? group, out DmxTimelineTrack? row)
    {
        payload = e.Data.GetData(typeof(FixtureDragPayload)) as FixtureDragPayload;
        group = null;
        row = null;
        // Rejects payloads from other windows, payloads containing groups, and tracks no longer in
        // the timeline.
        if (!CanEditGroups || !ReferenceEquals(payload?.Owner, this) ||
            payload.Tracks.Any(t => t.IsGroup || !Preview.Tracks.Contains(t)))
            return false;
        // The first ancestor bound to a track is the drop row; a group row targets itself and a
        // member row targets its own group.
        for (var element = e.OriginalSource as DependencyObject; element != null && element != TimelineScroll; element = DependencyTree.GetParent(element))
            if (element is FrameworkElement { DataContext: DmxTimelineTrack track })
            {
                row = track;
                group = track.IsGroup ? track : Preview.Tracks.FirstOrDefault(t => t.IsGroup && t.Id == track.GroupId);
                // Dropping on a grouped member within the leftmost 26 pixels of TrackList targets
                // no group, which removes the tracks from their group.
                if (!track.IsGroup && track.GroupId != null && e.GetPosition(TrackList).X is >= 0 and < 26)
                    group = null;
                var targetId = group?.Id;
                // The drop is valid only if at least one dragged track would actually change
                // group.
                return payload.Tracks.Any(t => t.GroupId != targetId);
            }
        var position = e.GetPosition(TimelineScroll);
        // With no row under the pointer, a drop inside the viewport but below the last row means
        // ungroup, valid only when some dragged track is currently grouped.
        if (position.X >= 0 && position.Y >= 0 && position.X < TimelineScroll.ViewportWidth && position.Y < TimelineScroll.ViewportHeight)
            return e.GetPosition(TrackList).Y >= TrackList.ActualHeight &&
                   payload.Tracks.Any(t => t.GroupId != null);
        return false;
    }

    private void ClearFixtureDropHighlight()
    {
        foreach (var track in Preview.Tracks)
            track.IsGroupDropTarget = false;
    }

    private void Fixture_DragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(FixtureDragPayload)))
            return;
        // Highlights are cleared on every DragOver so only the current target row is marked.
        ClearFixtureDropHighlight();
        var valid = TryFixtureDrop(e, out _, out _, out var row);
        e.Effects = valid ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
        if (valid && row != null)
            row.IsGroupDropTarget = true;
        // Within 28 pixels of the top or bottom edge, the list scrolls by 12 pixels per DragOver
        // event, so long lists can be reached while dragging.
        var y = e.GetPosition(TimelineScroll).Y;
        if (y < 28)
            TimelineScroll.ScrollToVerticalOffset(TimelineScroll.VerticalOffset - 12);
        else if (y > TimelineScroll.ActualHeight - 28)
            TimelineScroll.ScrollToVerticalOffset(TimelineScroll.VerticalOffset + 12);
    }

    private void Fixture_DragLeave(object sender, DragEventArgs e) => ClearFixtureDropHighlight();

    private void Fixture_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(FixtureDragPayload)))
            return;
        e.Handled = true;
        // The target is checked again and pending segment edits are flushed; if either fails,
        // nothing changes.
        if (TryFixtureDrop(e, out var payload, out var group, out _) &&
            (Preview.SelectedSegment == null || ApplySegmentProperties()))
        {
            CommitHistory();
            // When AssignGroup returns false, the second commit and the selection change are
            // skipped.
            if (Preview.AssignGroup(payload!.Tracks, group))
            {
                Preview.SelectedTrack = payload.Tracks[0];
                CommitHistory();
            }
        }
        ClearFixtureDropHighlight();
    }

    private void Fixture_PreviewRightClick(object sender, MouseButtonEventArgs e)
    {
        // Right-clicks on segment elements are left to their own handlers.
        if ((sender as FrameworkElement)?.DataContext is not DmxTimelineTrack track ||
            (e.OriginalSource as FrameworkElement)?.DataContext is DmxTimelineSegment)
            return;
        if (Preview.SelectedSegment != null && !ApplySegmentProperties())
        {
            e.Handled = true;
            return;
        }
        // Right-clicking an unselected row replaces the selection with it; right-clicking a
        // selected row keeps the multi-selection.
        if (!track.IsFixtureSelected)
        {
            foreach (var item in Preview.Tracks)
                item.IsFixtureSelected = false;
            track.IsFixtureSelected = !track.IsGroup;
        }
        Preview.SelectedTrack = track;
        e.Handled = true;
    }

    /// <summary>
    /// Builds a menu item with an icon column and a label; the Tag marks it as a group action item.
    /// </summary>
    private static MenuItem FixtureAction(string text, string icon, RoutedEventHandler? action = null)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), Width = 26, FontSize = 15, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        var item = new MenuItem { Header = content, Tag = "GroupAction" };
        if (action != null)
            item.Click += action;
        else
        {
            // With no click action the item acts as a submenu header: it gets a trailing glyph,
            // and once loaded its template popup is placed to the right.
            content.Children.Add(new TextBlock { Text = "\uE76C", FontFamily = new FontFamily("Segoe MDL2 Assets"), Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            item.Loaded += (_, _) =>
            {
                item.ApplyTemplate();
                if (item.Template.FindName("Popup", item) is Popup popup)
                    popup.Placement = PlacementMode.Right;
            };
        }
        return item;
    }

    private Guid? _libraryId;
    /// <summary>
    /// Passed to DmxDevicesWindow when the devices dialog opens.
    /// </summary>
    private readonly DmxLibraryService _library = App.Services.GetRequiredService<DmxLibraryService>();
    private string _saved = "";
    private bool _loadingSelection;
}
