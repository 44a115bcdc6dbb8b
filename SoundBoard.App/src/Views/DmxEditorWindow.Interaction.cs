/*
 * Handles the editor's pointer and keyboard interaction. It drags segment thumbs to move or resize
 * segments, seeks the playhead from the ruler or the playhead thumb, and runs the Space, Escape
 * and Delete shortcuts. It also toggles the shared DMX keep-alive connection, streams a live
 * preview frame to a USB interface and starts or stops periodic USB discovery. Drag state is
 * captured in DragStarted, read in every DragDelta and cleared in DragCompleted, which then
 * commits history. A non-null _playbackCancellation marks playback or live preview as owning the
 * output: while it is set, drags are refused, discovery refreshes are skipped and port controls
 * stay disabled. Pixels become seconds by dividing by 40 × Preview.Scale.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;
using SoundBoard.Auth;

namespace SoundBoard.App.Views;

public partial class DmxEditorWindow
{
    /// <summary>
    /// Refuses a drag while playback or live preview holds _playbackCancellation, or when the
    /// segment cannot be selected. Otherwise it snapshots the segment's start, duration, scroll
    /// offset and window mouse position, so every later delta is measured from a fixed origin and
    /// does not accumulate.
    /// </summary>
    private void Segment_DragStarted(object sender, DragStartedEventArgs e)
    {
        e.Handled = true;
        var thumb = (Thumb)sender;
        if (_playbackCancellation != null || (thumb.DataContext is not DmxTimelineSegment segment || !SelectSegmentForEditing(segment)))
        {
            // CancelDrag raises DragCompleted, but _dragSegment is still null at this point, so
            // that handler returns at its null check and restores or commits nothing.
            thumb.CancelDrag();
            return;
        }

        // The selection change made by SelectSegmentForEditing above stands, but a Ctrl or Shift
        // press never turns into a drag.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            thumb.CancelDrag();
            return;
        }

        _activeThumb = thumb;
        _dragSegment = segment;
        _dragTrack = Preview.SelectedTrack;
        // Only "Move" and "Left" are tested later; any other tag is treated as a right-edge
        // resize, and an untagged thumb moves the segment.
        _dragKind = thumb.Tag as string ?? "Move";
        _originalStart = segment.Start;
        _originalDuration = segment.Duration;
        _originalScroll = TimelineScroll.HorizontalOffset;
        _dragOrigin = Mouse.GetPosition(this);
        _segmentMoved = false;
        // The nearest ItemsControl ancestor is the lane used later to check whether the pointer is
        // still vertically inside the segment's own track.
        DependencyObject? lane = thumb;
        while (lane is not null && lane is not ItemsControl) lane = VisualTreeHelper.GetParent(lane);
        _dragLane = lane as FrameworkElement;
    }

    private void Segment_DragDelta(object sender, DragDeltaEventArgs e)
    {
        e.Handled = true;
        if (_dragSegment is null || _dragTrack is null) return;
        var pointer = Mouse.GetPosition(TimelineScroll);
        // Auto-scrolls 12 px per delta while the pointer is within 20 px of either viewport edge.
        if (pointer.X < 20) TimelineScroll.ScrollToHorizontalOffset(TimelineScroll.HorizontalOffset - 12);
        else if (pointer.X > TimelineScroll.ViewportWidth - 20) TimelineScroll.ScrollToHorizontalOffset(TimelineScroll.HorizontalOffset + 12);
        // Scroll change since the drag started is added, so auto-scrolling counts as movement: a
        // 30 px mouse move plus a 12 px scroll gives deltaX = 42.
        var deltaX = Mouse.GetPosition(this).X - _dragOrigin.X + TimelineScroll.HorizontalOffset - _originalScroll;
        // _segmentMoved latches once the system drag threshold is crossed and stays true even if
        // the pointer comes back, so tiny jitters before that never move the segment.
        if (Math.Abs(deltaX) >= SystemParameters.MinimumHorizontalDragDistance) _segmentMoved = true;
        if (!_segmentMoved) return;
        // At Scale 2 there are 80 px per second, so deltaX = 80 means one second.
        var seconds = deltaX / (40.0 * Preview.Scale);
        if (_dragKind == "Move")
        {
            if (_dragLane is null) return;
            var laneMouse = Mouse.GetPosition(_dragLane);
            if (laneMouse.Y >= 0 && laneMouse.Y <= _dragLane.ActualHeight)
                DmxTimelineEditing.MoveDraggedSegment(_dragTrack, _dragSegment, _originalStart, _originalDuration, laneMouse.X / (40.0 * Preview.Scale), _originalStart + seconds, false);
            _dragTrack.InsertionOffset = -10;
        }
        else
        {
            // Restoring the original geometry first makes each Resize apply to the segment as it
            // was before the drag. For example, with start 2 and duration 3, a right-edge drag of
            // +0.5 s asks for an end of 5.5.
            _dragSegment.Start = _originalStart;
            _dragSegment.Duration = _originalDuration;
            DmxTimelineEditing.Resize(_dragTrack, _dragSegment, _dragKind == "Left", (_dragKind == "Left" ? _originalStart : _originalStart + _originalDuration) + seconds);
        }
        Preview.SyncSegmentTiming();
    }

    private void Segment_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        e.Handled = true;
        if (_dragSegment is null || _dragTrack is null) return;
        // A cancelled drag, such as Escape through Interaction_KeyDown, puts the original timing
        // back.
        if (e.Canceled)
        {
            _dragSegment.Start = _originalStart;
            _dragSegment.Duration = _originalDuration;
        }
        else if (_dragKind == "Move" && _segmentMoved)
        {
            if (_dragLane is not null)
                {
                    var laneMouse = Mouse.GetPosition(_dragLane);
                    if (laneMouse.Y >= 0 && laneMouse.Y <= _dragLane.ActualHeight)
                    {
                        // Recomputed from the current pointer, because the last DragDelta may not
                        // have seen the final position.
                        var deltaX = Mouse.GetPosition(this).X - _dragOrigin.X + TimelineScroll.HorizontalOffset - _originalScroll;
                        DmxTimelineEditing.MoveDraggedSegment(_dragTrack, _dragSegment, _originalStart, _originalDuration, laneMouse.X / (40.0 * Preview.Scale), _originalStart + deltaX / (40.0 * Preview.Scale), true);
                    }
                    else
                    {
                        _dragSegment.Start = _originalStart;
                        _dragSegment.Duration = _originalDuration;
                    Preview.Status = DesktopText.Get("UI_Segments_can_only_be_moved_51ff5213");
                }
            }
        }
        _dragTrack.InsertionOffset = -10;
        Preview.SyncSegmentTiming();
        // Drag-selection must not leave keyboard handling on the timeline canvas.
        if (!e.Canceled && !_segmentMoved) TrackList.Focus();
        // Drag fields are cleared on every completion that passed the null check, and
        // CommitHistory also runs then, including for cancelled and unmoved drags.
        _activeThumb = null;
        _dragSegment = null;
        _dragTrack = null;
        _dragLane = null;
        CommitHistory();
    }

    /// <summary>
    /// Order matters: Escape ends a canvas pan, Space toggles playback, Escape cancels an active
    /// thumb drag, and Delete removes the selection only if nothing earlier handled the key.
    /// </summary>
    private void Interaction_KeyDown(object sender, KeyEventArgs e)
    {
        // This sets Handled but does not return, so the Escape check for an active thumb below
        // still runs.
        if (e.Key == Key.Escape && _panOrigin.HasValue)
        {
            EndTimelinePan();
            e.Handled = true;
        }
        if (!e.Handled && e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None
            && CanUseTransportShortcut(Keyboard.FocusedElement as DependencyObject))
        {
            // Space is consumed even when repeated or during a drag, so the focused control never
            // gets it. Playback toggles only on the first press, when no thumb is active and Play
            // is enabled.
            e.Handled = true;
            if (!e.IsRepeat && _activeThumb is null && PlayButton.IsEnabled) PlayTimeline_Click(sender, e);
            return;
        }
        if (e.Key == Key.Escape && _activeThumb is not null)
        {
            _activeThumb.CancelDrag();
            e.Handled = true;
        }
        // Delete is ignored in shared read-only mode, with modifiers, on auto-repeat, during a
        // drag or playback, with nothing selected, or while a text or combo input has focus.
        if (IsSharedReadOnly || e.Handled || e.Key != Key.Delete || e.IsRepeat || Keyboard.Modifiers != ModifierKeys.None
            || _activeThumb is not null || _playbackCancellation is not null || Preview.SelectionCount == 0
            || IsEditingInput(Keyboard.FocusedElement as DependencyObject)) return;
        e.Handled = true;
        DeleteSegment_Click(sender, e);
    }

    // Keep frequent transport shortcuts away from TextBoxBase typing, while
    // allowing them from interactive timeline surfaces and controls.
    private bool CanUseTransportShortcut(DependencyObject? element)
    {
        // Walks visual parents and falls back to logical parents for elements that are not
        // Visuals, so text content inside controls still resolves to its host.
        for (var current = element; current is not null; current = current is Visual
            ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is TextBoxBase or PasswordBox) return false;
            // A combo item or combo box allows the shortcut only if it belongs to
            // PreviewRateSelector while that selector is closed and not editable. Any other combo
            // blocks it.
            if (current is ComboBoxItem comboItem)
                return ItemsControl.ItemsControlFromItemContainer(comboItem) == PreviewRateSelector
                    && !PreviewRateSelector.IsDropDownOpen && !PreviewRateSelector.IsEditable;
            if (current is ComboBox combo)
                return combo == PreviewRateSelector && !combo.IsDropDownOpen && !combo.IsEditable;
        }
        return true;
    }

    /// <summary>
    /// Unlike CanUseTransportShortcut, any ComboBox here counts as editing input, including the
    /// rate selector.
    /// </summary>
    internal static bool IsEditingInput(DependencyObject? element)
    {
        for (var current = element; current is not null; current = current is Visual
            ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is TextBoxBase or PasswordBox or ComboBox) return true;
        }
        return false;
    }

    private void SeekCursor(double seconds)
    {
        // NaN or infinite positions are ignored, so the playhead never takes an invalid time.
        if (!double.IsFinite(seconds)) return;
        var duration = _player?.Duration ?? ReferenceDuration;
        // Clamped to [0, duration], taking the player's duration when a player exists and
        // ReferenceDuration otherwise.
        Preview.PlaybackSeconds = Math.Clamp(seconds, 0, duration);
        LogReferenceCommand("cursor_seek");
        _player?.Seek(Preview.PlaybackSeconds);
        // The reference clock is rebased to the new point; it restarts only if reference playback
        // is running.
        _referenceStart = Preview.PlaybackSeconds;
        // Preserve the transport state: paused stays paused at the new point.
        if (_referencePlaying) _referenceClock.Restart();
        SynchronizeReference(force: true);
        UpdatePlaybackTime();
    }

    private void Ruler_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Captures the mouse so that scrubbing continues in Ruler_MouseMove after the pointer
        // leaves the ruler.
        SeekCursor(e.GetPosition(RulerHost).X / (40.0 * Preview.Scale));
        RulerHost.CaptureMouse(); e.Handled = true;
    }

    private void Ruler_MouseMove(object sender, MouseEventArgs e)
    {
        if (RulerHost.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
            SeekCursor(e.GetPosition(RulerHost).X / (40.0 * Preview.Scale));
    }

    private void Ruler_MouseUp(object sender, MouseButtonEventArgs e)
    { if (RulerHost.IsMouseCaptured) { RulerHost.ReleaseMouseCapture(); e.Handled = true; } }

    /// <summary>
    /// Stores the playhead time and window mouse X so DragDelta works from absolute offsets. For
    /// example, from 4 s, a 120 px move at Scale 1.5 (60 px/s) seeks to 6 s.
    /// </summary>
    private void Playhead_DragStarted(object sender, DragStartedEventArgs e)
    { _cursorOrigin = Preview.PlaybackSeconds; _cursorMouseOrigin = Mouse.GetPosition(this).X; e.Handled = true; }

    private void Playhead_DragDelta(object sender, DragDeltaEventArgs e)
    { SeekCursor(_cursorOrigin + (Mouse.GetPosition(this).X - _cursorMouseOrigin) / (40.0 * Preview.Scale)); e.Handled = true; }

    private void InitializeKeepAlive()
    {
        // The timer polls the shared connection state; the window refreshes once now, again on
        // load, and the timer stops when the window closes.
        _keepAliveTimer.Tick += (_, _) => RefreshKeepAlive();
        Loaded += (_, _) => { RefreshKeepAlive(); _keepAliveTimer.Start(); };
        Closed += (_, _) => _keepAliveTimer.Stop();
        RefreshKeepAlive();
    }
    // A USB choice is preserved only when it is the interface the shared
    // connection manager already owns.
    private void RefreshKeepAlive()
    {
        // Skipped while a keep-alive change is in flight, so a poll cannot overwrite the toggle
        // before the change finishes.
        if (_keepAliveBusy) return;
        var (enabled, message) = DmxConnectionManager.Shared.State;
        EditorKeepAliveToggle.IsChecked = enabled;
        EditorKeepAliveToggle.ToolTip = message;
        EditorKeepAliveToggle.IsEnabled = true;
        // When keep-alive is on and nothing is playing, the present device whose port matches the
        // active port (case-insensitive) is selected, and port controls stay locked while
        // keep-alive is on.
        if (enabled && _playbackCancellation is null)
        {
            var port = DmxConnectionManager.Shared.ActivePort;
            var active = PlaybackDevices.Devices.FirstOrDefault(d => d.IsPresent && string.Equals(d.Port, port, StringComparison.OrdinalIgnoreCase));
            if (active is not null) PlaybackDevices.SelectedDevice = active;
        }
        PortControls.IsEnabled = !enabled && _playbackCancellation is null;
        // The output status line is only rewritten when neither playback nor reference playback is
        // running.
        if (_playbackCancellation is null && !_referencePlaying) DesktopText.Set(OutputStatus, "Text", enabled ? message : DesktopText.Get("UI_DMX_output_disabled_c62b6c4d"));
    }

    /// <summary>
    /// By the time this runs, the click has already flipped the toggle, so IsChecked is the
    /// requested state. A refused confirmation calls RefreshKeepAlive to show the real state again.
    /// </summary>
    private async void EditorKeepAlive_Click(object sender, RoutedEventArgs e)
    {
        if (_keepAliveBusy) return;
        var requested = EditorKeepAliveToggle.IsChecked == true;
        if (requested && !DmxKeepAliveConfirmation.Confirm(this)) { RefreshKeepAlive(); return; }
        _keepAliveBusy = true; PortControls.IsEnabled = PlayButton.IsEnabled = EditorKeepAliveToggle.IsEnabled = false;
        try
        {
            string? port = null;
            if (requested)
            {
                var selected = PlaybackDevices.SelectedDevice ?? throw new InvalidOperationException(DesktopText.Get("UI_Select_a_USB_DMX_interface_956ac90d"));
                // A fresh scan resolves the selected device's current port by Id; disabling leaves
                // port null for SetKeepAlive.
                var devices = await new DmxUsbDiscovery().ScanAsync(_playbackLifetime.Token);
                var resolved = devices.FirstOrDefault(d => d.IsPresent && d.Id == selected.Id)?.Port;
                if (resolved is null) throw new InvalidOperationException(DesktopText.Get("UI_The_selected_USB_DMX_interface_9a47c5ba"));
                port = resolved;
            }
            _playbackLifetime.Token.ThrowIfCancellationRequested();
            // Runs the connection change on the thread pool; cancellation of _playbackLifetime on
            // window close is swallowed silently.
            await Task.Run(() => DmxConnectionManager.Shared.SetKeepAlive(port), _playbackLifetime.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Preview.Status = DesktopText.Concat(DesktopText.Get("UI_Cannot_change_DMX_connection_52dfdc4a"), ex.Message); }
        finally { _keepAliveBusy = false; RefreshKeepAlive(); PlayButton.IsEnabled = _playbackCancellation is null || !_playbackCancellation.IsCancellationRequested; }
    }

    /// <summary>
    /// Index 0 of the 513-byte frame is left zero, and indexes 1–512 are DMX addresses. The frame
    /// stays all zero unless exactly one segment is selected and still belongs to the selected
    /// track.
    /// </summary>
    private byte[] LiveFrame()
    {
        var data = new byte[513];
        if (!Preview.IsSingleSelection || Preview.SelectedTrack is not { } track
            || Preview.SelectedSegment is not { } segment || !track.Segments.Contains(segment)) return data;
        // _keyframeLiveState, when set, is evaluated in place of the stored segment.
        var positionSegment = _keyframeLiveState ?? segment;
        // A group track expands to every fixture that belongs to it.
        foreach (var fixture in track.IsGroup ? Preview.Tracks.Where(t => t.GroupId == track.Id) : [track])
        {
            var parent = Preview.Tracks.FirstOrDefault(t => t.IsGroup && t.Id == fixture.GroupId);
            // For a group track, the segment goes in the group argument for each member fixture;
            // for a plain track, it goes in the fixture argument.
            foreach (var value in DmxGroupEvaluation.Evaluate(
                fixture,
                parent,
                segment.Start,
                track.IsGroup ? null : positionSegment,
                track.IsGroup ? positionSegment : null))
            {
                // Channel keys are 1-based offsets from the fixture address: address 10 channel 3
                // gives 12. Out-of-range addresses are dropped, and values are clamped to 0–255.
                var address = fixture.Address + value.Key - 1;
                if (address is >= 1 and <= 512) data[address] = (byte)Math.Clamp(value.Value, 0, 255);
            }
        }
        return data;
    }

    private async void LivePreview_Click(object sender, RoutedEventArgs e)
    {
        // A click while the preview runs cancels it; the toggle stays disabled until the finally
        // block resets it.
        if (_livePreview) { _playbackCancellation?.Cancel(); LivePreviewToggle.IsEnabled = false; return; }
        // The toggle is unchecked first so it only shows as on after every check and the
        // confirmation pass.
        LivePreviewToggle.IsChecked = false;
        if (UsbDmxEnabledToggle.IsChecked != true || _playbackCancellation is not null || _referencePlaying || !Preview.IsSingleSelection) return;
        var device = PlaybackDevices.SelectedDevice;
        if (device is null || !device.IsPresent) { Preview.Status = DesktopText.Get("UI_Select_an_available_USB_DMX_d617b8c9"); new AppDialog(Preview.Status, DesktopText.Get("UI_Live_DMX_preview_5da89e47"), MessageBoxButton.OK, MessageBoxImage.Information) { Owner = this }.ShowDialog(); return; }
        try { DmxTimelineStore.Validate(new(1, Preview.Name, Preview.Tracks.ToList(), Preview.Loop)); } catch (Exception ex) { Preview.Status = ex.Message; return; }
        if (!Confirm(DesktopText.Get("UI_Enable_live_DMX_preview_Changes_41382c81"), DesktopText.Get("UI_Live_DMX_preview_5da89e47"))) return;
        // Setting _playbackCancellation claims output ownership, so segment drags are refused and
        // USB discovery refreshes pause during the preview.
        _livePreview = true; _playbackCancellation = new(); LivePreviewToggle.IsChecked = true; SetEditingEnabled(false); InspectorControls.IsEnabled = true;
        PlayButton.IsEnabled = false; CanPauseTimeline = false; StopButton.IsEnabled = true;
        try
        {
            var devices = await new DmxUsbDiscovery().ScanAsync(_playbackCancellation.Token);
            var current = devices.FirstOrDefault(d => d.Id == device.Id && d.IsPresent) ?? throw new InvalidOperationException(DesktopText.Get("UI_DMX_interface_disconnected_d58383d1"));
            var output = new DmxTestOutput(null);
            // RunAsync pulls each frame through Dispatcher.Invoke, because LiveFrame reads
            // view-model state that belongs to the UI thread.
            await output.RunAsync(current.Port, () => Dispatcher.Invoke(() => OutputStatus.Text = DesktopText.Concat(DesktopText.Get("UI_Live_DMX_preview_on_a8c91895"), current.Port)),
                _playbackCancellation.Token, () => Dispatcher.Invoke(LiveFrame));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Preview.Status = DesktopText.Concat(DesktopText.Get("UI_Live_preview_failed_0dc7558b"), ex.Message); }
        finally
        {
            _livePreview = false; _playbackCancellation.Dispose(); _playbackCancellation = null; LivePreviewToggle.IsChecked = false; LivePreviewToggle.IsEnabled = true;
            SetEditingEnabled(true); PlayButton.IsEnabled = true; StopButton.IsEnabled = false; RefreshKeepAlive();
            // A close that was deferred until playback ended is carried out here.
            if (_closeAfterPlayback) Close();
        }
    }

    public DmxDeviceSettingsViewModel PlaybackDevices { get; }

    private void PreviewRate_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized || PreviewRateSelector.SelectedIndex < 0) return;
        UpdatePlaybackTime();
        _referenceStart = Preview.PlaybackSeconds; if (_referencePlaying) _referenceClock.Restart();
        // Selector index i maps to (i+1)/4: index 0 is 0.25×, and index 3 is 1.0×. The time is
        // updated and the clock rebased before the rate changes, so time already elapsed is not
        // rescaled.
        _previewRate = (PreviewRateSelector.SelectedIndex + 1) / 4.0; LogReferenceCommand("speed_changed");
        if (_player != null) _player.PlaybackRate = _previewRate;
        SynchronizeReference(force: true);
    }

    private bool CanPauseTimeline
    {
        get => _canPauseTimeline;
        // Switches the play button's glyph, tooltip and automation name between the pause and play
        // forms.
        set
        {
            _canPauseTimeline = value;
            PlayButton.Content = value ? "\uE769" : "\uE768";
            DesktopText.Set(PlayButton, "ToolTip", value
                ? DesktopText.Get("UI_Pause_hold_current_scene_a9679688")
                : DesktopText.Get("UI_Play_resume_timeline_85be1e06"));
            DesktopText.SetAutomationName(PlayButton, value
                ? DesktopText.Get("UI_Pause_timeline_8c23ec9e")
                : DesktopText.Get("UI_Play_timeline_da5e7058"));
        }
    }
    private void InitializePlayback()
    {
        EspDmxEnabledToggle.Checked += (_, _) => _editorNetwork.SetEnabled(true);
        EspDmxEnabledToggle.Unchecked += (_, _) => _editorNetwork.SetEnabled(false);
        Loaded += (_, _) => _editorNetwork.SetEnabled(EspDmxEnabledToggle.IsChecked == true);
        Closed += (_, _) => _editorNetwork.Dispose();
        UsbDmxEnabledToggle.Checked += (_, _) => UpdateUsbDiscovery();
        UsbDmxEnabledToggle.Unchecked += (_, _) => UpdateUsbDiscovery();
        _usbDiscoveryTimer.Tick += async (_, _) => await RefreshUsbDiscoveryAsync();
        Loaded += (_, _) => UpdateUsbDiscovery();
        Closed += (_, _) => StopUsbDiscovery();
        // Removing before adding keeps only one Rendering handler if Loaded fires more than once.
        Loaded += (_, _) => { CompositionTarget.Rendering -= Playback_Rendering; CompositionTarget.Rendering += Playback_Rendering; };
        // Cancelling _playbackLifetime also cancels the linked discovery source and any pending
        // keep-alive change.
        Closed += (_, _) => { CompositionTarget.Rendering -= Playback_Rendering; _referenceVideo?.CloseFromEditor(); _playbackTimer.Stop(); _playbackLifetime.Cancel(); _playbackLifetime.Dispose(); };
    }

    // Idle editing keeps USB/device controls live; playback owns one snapshot of
    // hubs/devices. The shared playback cancellation is the ownership baton.
    private void UpdateUsbDiscovery()
    {
        // Discovery runs only while the window is loaded and USB output is enabled; repeated calls
        // while it is running do nothing.
        if (!IsLoaded || UsbDmxEnabledToggle.IsChecked != true) { StopUsbDiscovery(); return; }
        if (_usbDiscoveryLifetime is not null) return;
        // Linked to the window lifetime so closing the window cancels any scan in progress.
        _usbDiscoveryLifetime = CancellationTokenSource.CreateLinkedTokenSource(_playbackLifetime.Token);
        _usbDiscoveryTimer.Start();
        _ = RefreshUsbDiscoveryAsync();
    }

    private Task RefreshUsbDiscoveryAsync()
    {
        // No refresh happens while playback or live preview holds the device snapshot.
        if (_usbDiscoveryLifetime is null || _playbackCancellation is not null) return Task.CompletedTask;
        return PlaybackDevices.RefreshAsync(_usbDiscoveryLifetime.Token);
    }

    private void StopUsbDiscovery()
    {
        _usbDiscoveryTimer.Stop();
        _usbDiscoveryLifetime?.Cancel();
        _usbDiscoveryLifetime?.Dispose();
        _usbDiscoveryLifetime = null;
    }

    private void Playback_Rendering(object? sender, EventArgs e)
    {
        // Runs every rendered frame, but only updates time while the playback timer is enabled and
        // reference or player playback is actually advancing.
        if (!_playbackTimer.IsEnabled || (!_referencePlaying && (_player == null || _paused))) return;
        UpdatePlaybackTime();
    }

    // Keep the playhead visible during playback unless the user has taken manual
    // control by dragging the canvas or beginning a timeline edit.
    private void FollowPlaybackCursor()
    {
        if (!_referencePlaying && (_player == null || _paused || !_playbackTimer.IsEnabled)) return;
        if (_panOrigin.HasValue || RulerHost.IsMouseCaptured || _activeThumb is not null
            || Mouse.Captured is Thumb) return;
        var viewportWidth = TimelineScroll.ViewportWidth;
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0) return;
        // With a 1000 px viewport at offset 0, a cursor at 900 passes the 800 px right target, so
        // the view scrolls to 100. A cursor closer than min(160, 25% of the viewport) to the left
        // edge scrolls back to cursor − 160.
        var cursor = 160 + Preview.PlayheadOffset;
        var visibleOffset = TimelineScroll.HorizontalOffset;
        var rightTarget = viewportWidth * 0.80;
        if (cursor - visibleOffset > rightTarget)
            TimelineScroll.ScrollToHorizontalOffset(Math.Min(TimelineScroll.ScrollableWidth,
                Math.Max(0, cursor - rightTarget)));
        else if (cursor - visibleOffset < Math.Min(160, viewportWidth * 0.25))
            TimelineScroll.ScrollToHorizontalOffset(Math.Max(0, cursor - 160));
    }
}
