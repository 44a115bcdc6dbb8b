using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SoundBoard.App.Helpers;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views;

/// <summary>Segments, the inspector, keyframes and the timeline cursor.</summary>
public partial class DmxEditorWindow
{
    /// <summary>
    /// Pushes the inspector inputs into the selected segment. True when there is nothing to apply
    /// or it applied; false (with the reason in the status) when the inputs are invalid.
    /// </summary>
    private bool ApplySegmentProperties()
    {
        foreach (var input in new[] { SegmentNameInput, SegmentStartInput, SegmentDurationInput })
            input.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (Validation.GetHasError(SegmentStartInput) || Validation.GetHasError(SegmentDurationInput))
        {
            Preview.Status = DesktopText.Get("UI_Correct_the_segment_timing_before_e14b4d9a");
            return false;
        }
        return Preview.SelectedSegment is not { } segment || Preview.SelectedTrack?.Segments.Contains(segment) != true
               || segment.Name == Preview.SegmentName && segment.Start == Preview.SegmentStart && segment.Duration == Preview.SegmentDuration
               || Preview.ApplySegment();
    }

    private void ApplySegment_Click(object sender, RoutedEventArgs e) => ApplySegmentProperties();

    private void SegmentProperty_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (ApplySegmentProperties()) CommitHistory();
        }
        else if (e.Key == Key.Escape)
        {
            // Escape puts back the selected segment's own values.
            e.Handled = true;
            Preview.SyncSegmentTiming();
            ((TextBox)sender).GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }
    }

    private void Seconds_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox { IsKeyboardFocused: true } input && !SecondsConverter.TryParse(input.Text, out _))
            Preview.Status = DesktopText.Get("UI_Enter_a_name_start_0_3744ff87");
    }

    private void AddSegment_Click(object sender, RoutedEventArgs e) => Preview.AddSegment();

    private void DuplicateSegment_Click(object sender, RoutedEventArgs e) => Preview.AddSegment(duplicate: true);

    private void DeleteSegment_Click(object sender, RoutedEventArgs e)
    {
        if (IsSharedReadOnly || _playbackCancellation != null || _activeThumb != null) return;
        // Also reached by the Delete key, which no click commits around.
        CommitHistory();
        if (Preview.DeleteSelectedSegments() > 0) CommitHistory();
    }

    private void Keyframes_Click(object sender, RoutedEventArgs e)
    {
        if (!ApplySegmentProperties() || Preview.SelectedSegment is not { } segment || Preview.InspectorMode is not { } mode) return;
        var dialog = new DmxKeyframesDialog(segment, mode, SetKeyframeLiveState) { Owner = this };
        try { if (dialog.ShowDialog() != true) return; }
        finally { _keyframeLiveState = null; }
        // The dialog edits a copy: its keyframes and its Start values (the segment's base values) come back.
        segment.Keyframes = dialog.Result.Keyframes;
        foreach (var value in segment.Values) value.Value = dialog.Result.Values.First(v => v.Offset == value.Offset).Value;
        Preview.RefreshSelectedChannels();
    }

    /// <summary>The track whose row holds the element.</summary>
    private static DmxTimelineTrack? TrackOf(DependencyObject? element)
    {
        for (; element != null; element = DependencyTree.GetParent(element))
            if (element is FrameworkElement { DataContext: DmxTimelineTrack track }) return track;
        return null;
    }

    private void Segment_PreviewRightClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DmxTimelineSegment segment) return;
        _propertyCopySource = segment;
        // A right-click inside the selection keeps it, so pasting can reach every selected segment.
        if (!segment.IsSelected && !SelectSegmentForEditing(segment)) e.Handled = true;
    }

    private void SegmentMenu_Opening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement { ContextMenu: { } menu, DataContext: DmxTimelineSegment segment } || TrackOf((DependencyObject)sender) is not { } track) return;
        // Copy, paste, paste to selection, then the group action added below.
        var items = menu.Items.OfType<MenuItem>().ToArray();
        items[1].IsEnabled = _propertyClipboard != null && _playbackCancellation == null;
        items[2].IsEnabled = items[1].IsEnabled && Preview.SelectionCount > 1;
        foreach (var item in menu.Items.OfType<MenuItem>().Where(i => Equals(i.Tag, "GroupAction")).ToArray()) menu.Items.Remove(item);
        // A grouped fixture's own segment can be dropped to show the group's segments again.
        if (track.GroupId != null)
            menu.Items.Add(FixtureAction(DesktopText.Get("Dmx_RestoreInheritedSegment"), "\uE8AB", (_, _) =>
            {
                if (!CanEditGroups) return;
                CommitHistory();
                if (Preview.RestoreInheritedSegment(track, segment)) CommitHistory();
            }));
    }

    private void CopySegmentProperties_Click(object sender, RoutedEventArgs e)
    {
        if (_propertyCopySource is not { } segment || Preview.Tracks.FirstOrDefault(t => t.Segments.Contains(segment)) is not { } track) return;
        _propertyClipboard = segment.Copy();
        _propertyClipboardMode = track.Mode.Copy();
    }

    /// <summary>Pastes the copied values and keyframes onto the clicked segment, or onto every selected one.</summary>
    private void PasteSegmentProperties_Click(object sender, RoutedEventArgs e)
    {
        if (_propertyClipboard is not { } source || _propertyClipboardMode is not { } mode || _playbackCancellation != null) return;
        var targets = Equals((sender as MenuItem)?.Tag, "Selection")
            ? Preview.Tracks.SelectMany(t => t.Segments.Where(s => s.IsSelected).Select(s => (t, s))).ToArray()
            : Preview.Tracks.Where(t => t.Segments.Contains(_propertyCopySource!)).Select(t => (t, _propertyCopySource!)).ToArray();
        CommitHistory();
        if (!DmxTimelineEditing.PasteProperties(targets, source, mode, false))
        {
            Preview.Status = DesktopText.Get("UI_Segment_channels_do_not_match_675f6693");
            return;
        }
        Preview.SyncSegmentTiming();
        Preview.RefreshSelectedChannels();
        CommitHistory();
    }

    /// <summary>A double-click on a group's segment shown in a member's row gives the member its own copy.</summary>
    private void InheritedSegment_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || e.ClickCount != 2) return;
        CustomizeInheritedSegment(sender);
        e.Handled = true;
    }

    private void InheritedSegment_MenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The row's fixture menu does not open over a group's segment; this one-item menu does.
        e.Handled = true;
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
        menu.Items.Add(FixtureAction(DesktopText.Get("Dmx_CustomizeInheritedSegment"), "\uE8C8", (_, _) => CustomizeInheritedSegment(sender)));
        menu.IsOpen = true;
    }

    private void CustomizeInheritedSegment(object sender)
    {
        if ((sender as FrameworkElement)?.DataContext is not DmxTimelineSegment source || TrackOf((DependencyObject)sender) is not { } fixture || !CanEditGroups) return;
        CommitHistory();
        if (Preview.CustomizeInheritedSegment(fixture, source)) CommitHistory();
    }

    private void ChannelValue_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => ((TextBox)sender).SelectAll();

    private void ChannelValue_KeyDown(object sender, KeyEventArgs e)
    {
        var binding = ((TextBox)sender).GetBindingExpression(TextBox.TextProperty);
        if (e.Key == Key.Enter) binding?.UpdateSource();
        else if (e.Key == Key.Escape) binding?.UpdateTarget();
        else return;
        e.Handled = true;
    }

    /// <summary>A value is written when focus leaves it; an invalid one is reported and put back.</summary>
    private void ChannelValue_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var input = (TextBox)sender;
        var binding = input.GetBindingExpression(TextBox.TextProperty);
        binding?.UpdateSource();
        if (!Validation.GetHasError(input)) return;
        Preview.Status = Validation.GetErrors(input)[0].ErrorContent?.ToString() ?? "";
        binding?.UpdateTarget();
    }

    /// <summary>Ctrl+wheel zooms the timeline.</summary>
    private void Timeline_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        Preview.Zoom = Math.Clamp(Preview.Zoom * (e.Delta > 0 ? 1.25 : 0.8), TimelineZoomSlider.Minimum, TimelineZoomSlider.Maximum);
        e.Handled = true;
    }

    private void CursorTime_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        _ignoreCursorFocusCommit = false;
        PlaybackTime.SelectAll();
    }

    /// <summary>Enter seeks to the typed time; Escape drops it.</summary>
    private void CursorTime_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Escape)) return;
        e.Handled = true;
        _ignoreCursorFocusCommit = e.Key == Key.Escape;
        TrackList.Focus();
    }

    private void CursorTime_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!_ignoreCursorFocusCommit && SecondsConverter.TryParse(PlaybackTime.Text, out var seconds)) SeekCursor(seconds);
        else UpdatePlaybackTime();
    }

    private void UpdatePlaybackTime()
    {
        if (_player != null)
        {
            Preview.PlaybackSeconds = _player.Position;
            // Wi-Fi playback runs until stopped, so the end of a timeline that does not loop stops it here.
            if (_player.Position >= _player.Duration) _playbackCancellation?.Cancel();
        }
        else if (_referencePlaying)
        {
            Preview.PlaybackSeconds = Math.Min(ReferenceDuration, _referenceStart + _referenceClock.Elapsed.TotalSeconds * _previewRate);
            if (Preview.PlaybackSeconds >= ReferenceDuration) Dispatcher.BeginInvoke(StopReferencePreview);
        }
        if (!PlaybackTime.IsKeyboardFocused) PlaybackTime.Text = Preview.PlaybackSeconds.ToString("0.00", CultureInfo.InvariantCulture);
        FollowPlaybackCursor();
    }
}
