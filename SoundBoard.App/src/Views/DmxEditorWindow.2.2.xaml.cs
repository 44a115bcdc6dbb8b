/*
 * Handles pointer and keyboard interaction on the DMX timeline: moving and resizing segments,
 * transport and delete shortcuts, and seeking from the ruler and playhead. It also drives the
 * keep-alive connection toggle, a live DMX preview of the selected segment, USB device discovery
 * and render-driven playback updates. Drag handlers share fields captured at drag start, restore
 * the segment to that baseline on every delta, and reapply the edit from the total displacement. A
 * non-null _playbackCancellation marks playback or live preview as running, and while it is set,
 * drags, Delete, discovery refreshes and port controls are blocked. Horizontal pixels become
 * seconds by dividing by 40 * Preview.Scale.
 */
namespace SoundBoard.App.Views;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

public partial class DmxEditorWindow
{
    /// <summary>
    /// Records the baseline for a segment drag. The drag is cancelled while playback or live
    /// preview runs, when the thumb is not bound to a segment, or when SelectSegmentForEditing
    /// refuses it. It is also cancelled when Control or Shift is held, after the segment has
    /// already been passed to SelectSegmentForEditing.
    /// </summary>
    private void Segment_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        e.Handled = true;
        System.Windows.Controls.Primitives.Thumb thumb = (System.Windows.Controls.Primitives.Thumb)sender;
        if (_playbackCancellation != null || sender is not System.Windows.FrameworkElement element || element.DataContext is not SoundBoard.App.ViewModels.DmxTimelineSegment segment || !SelectSegmentForEditing(segment))
        {
            thumb.CancelDrag();
            return;
        }
        if ((Keyboard.Modifiers & (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift)) != 0)
        {
            thumb.CancelDrag();
            return;
        }
        _activeThumb = thumb;
        _dragSegment = segment;
        _dragTrack = Preview.SelectedTrack;
        // A "Left" tag resizes the start edge, and any other non-"Move" tag resizes the end edge.
        // An untagged thumb moves the whole segment.
        _dragKind = element.Tag as string ?? "Move";
        _originalStart = segment.Start;
        _originalDuration = segment.Duration;
        // Both the scroll offset and the window-relative mouse position are baselined, so
        // auto-scroll during the drag counts as movement.
        _originalScroll = TimelineScroll.HorizontalOffset;
        _dragOrigin = Mouse.GetPosition(this);
        _segmentMoved = false;
        // Walks up to the nearest ItemsControl, which becomes the lane used for vertical bounds
        // and for converting x to time. If none is found, move deltas return early.
        DependencyObject parent = thumb;
        while (parent is not null && parent is not System.Windows.Controls.ItemsControl)
            parent = VisualTreeHelper.GetParent(parent);
        _dragLane = parent as System.Windows.FrameworkElement;
    }
    private void Segment_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        e.Handled = true;
        if (_dragSegment is null || _dragTrack is null)
            return;
        // Auto-scrolls 12 px per delta event while the pointer is within 20 px of either viewport
        // edge.
        System.Windows.Point viewportPosition = Mouse.GetPosition(TimelineScroll);
        if (viewportPosition.X < 20)
            TimelineScroll.ScrollToHorizontalOffset(TimelineScroll.HorizontalOffset - 12);
        else if (viewportPosition.X > TimelineScroll.ViewportWidth - 20)
            TimelineScroll.ScrollToHorizontalOffset(TimelineScroll.HorizontalOffset + 12);
        // Example: the mouse moves 30 px right while the view auto-scrolls 24 px, so deltaX = 54.
        double deltaX = Mouse.GetPosition(this).X - _dragOrigin.X + TimelineScroll.HorizontalOffset - _originalScroll;
        // _segmentMoved latches once the system drag threshold is crossed and stays true even if
        // the pointer returns to its origin.
        if (Math.Abs(deltaX) >= System.Windows.SystemParameters.MinimumHorizontalDragDistance)
            _segmentMoved = true;
        if (!_segmentMoved)
            return;
        // At Scale 1 there are 40 px per second, so deltaX 54 gives 1.35 s; at Scale 2 it gives
        // 0.675 s.
        double seconds = deltaX / (40 * Preview.Scale);
        if (_dragKind == "Move")
        {
            if (_dragLane is null) return;
            System.Windows.Point lane = Mouse.GetPosition(_dragLane);
            // Resetting to the baseline first makes each delta an absolute edit, so repeated delta
            // events do not accumulate.
            _dragSegment.Start = _originalStart;
            _dragSegment.Duration = _originalDuration;
            // Only moves while the pointer is inside the lane's height; otherwise the segment
            // shows at its original place. The false argument marks this as the in-progress move,
            // while DragCompleted passes true.
            if (lane.Y >= 0 && lane.Y <= _dragLane.ActualHeight)
                DmxTimelineEditing.MoveWithoutShifting(_dragTrack, _dragSegment, lane.X / (40 * Preview.Scale), _originalStart + seconds, false);
            _dragTrack.InsertionOffset = -10; Preview.SyncSegmentTiming(); return;
        }
        _dragSegment.Start = _originalStart;
        _dragSegment.Duration = _originalDuration;
        // Example: start 2, duration 3, seconds 0.5. A right-edge drag targets 5.5, and a
        // left-edge drag targets 2.5.
        DmxTimelineEditing.Resize(_dragTrack, _dragSegment, _dragKind == "Left", (_dragKind == "Left" ? _originalStart : _originalStart + _originalDuration) + seconds);
        Preview.SyncSegmentTiming();
    }
    private void Segment_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        e.Handled = true;
        if (_dragSegment is null || _dragTrack is null) return;
        // A cancelled drag, including one cancelled by Escape through CancelDrag, restores the
        // original timing.
        if (e.Canceled) { _dragSegment.Start = _originalStart; _dragSegment.Duration = _originalDuration; }
        else if (_dragKind == "Move" && _segmentMoved && _dragLane is not null)
        {
            System.Windows.Point lane = Mouse.GetPosition(_dragLane);
            if (lane.Y >= 0 && lane.Y <= _dragLane.ActualHeight)
            {
                _dragSegment.Start = _originalStart; _dragSegment.Duration = _originalDuration;
                // The delta is recomputed from the current mouse and scroll position, not taken
                // from the last DragDelta.
                double delta = Mouse.GetPosition(this).X - _dragOrigin.X + TimelineScroll.HorizontalOffset - _originalScroll;
                DmxTimelineEditing.MoveWithoutShifting(_dragTrack, _dragSegment, lane.X / (40 * Preview.Scale), _originalStart + delta / (40 * Preview.Scale), true);
            }
            else
            {
                // A drop outside the lane leaves the segment where it started and reports why in
                // the status.
                _dragSegment.Start = _originalStart; _dragSegment.Duration = _originalDuration;
                Preview.Status = DesktopText.Get("UI_Segments_can_only_be_moved_51ff5213");
            }
        }
        _dragTrack.InsertionOffset = -10; Preview.SyncSegmentTiming();
        // A drag that never crossed the threshold acts as a click and moves focus to TrackList.
        if (!e.Canceled && !_segmentMoved) TrackList.Focus();
        // Clears all drag state. CommitHistory runs even for cancelled drags.
        _activeThumb = null; _dragSegment = null; _dragTrack = null; _dragLane = null;
        CommitHistory();
    }
    /// <summary>
    /// Order matters: Escape first ends a pan, then Space toggles playback, then Escape cancels an
    /// active drag, and finally Delete removes the selection.
    /// </summary>
    private void Interaction_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _panOrigin.HasValue)
        {
            EndTimelinePan();
            e.Handled = true;
        }
        // Transport shortcuts must work outside text fields and even when segment editing is disabled.
        if (!e.Handled && e.Key == Key.Space && System.Windows.Input.Keyboard.Modifiers == 0
            && CanUseTransportShortcut(System.Windows.Input.Keyboard.FocusedElement as DependencyObject))
        {
            e.Handled = true;
            // Space is marked handled even when playback is not triggered, so key repeats and
            // Space during a drag are consumed.
            if (!e.IsRepeat && _activeThumb is null && PlayButton.IsEnabled)
                PlayTimeline_Click(sender, e);
            return;
        }
        if (e.Key == Key.Escape && _activeThumb is not null)
        {
            _activeThumb.CancelDrag();
            e.Handled = true;
        }
        // Delete is ignored in shared read-only mode, with modifiers, on repeat, during a drag or
        // playback, with nothing selected, or while focus is in an input control.
        if (IsSharedReadOnly || e.Handled || e.Key != Key.Delete || e.IsRepeat || System.Windows.Input.Keyboard.Modifiers != 0
            || _activeThumb is not null || _playbackCancellation is not null || Preview.SelectionCount == 0
            || IsEditingInput(System.Windows.Input.Keyboard.FocusedElement as DependencyObject))
            return;
        e.Handled = true;
        DeleteSegment_Click(sender, e);
    }

    /// <summary>
    /// Walks from the focused element through visual parents, or logical parents for non-Visual
    /// content, and the nearest matching ancestor decides. Text and password boxes block the
    /// shortcut. A combo box or combo item allows it only for PreviewRateSelector while it is
    /// closed and not editable.
    /// </summary>
    private bool CanUseTransportShortcut(DependencyObject? element)
    {
        for (DependencyObject? node = element; node is not null; node = node is System.Windows.Media.Visual
            ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (node is System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.PasswordBox) return false;
            if (node is System.Windows.Controls.ComboBoxItem item)
                return System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(item) == PreviewRateSelector
                    && !PreviewRateSelector.IsDropDownOpen && !PreviewRateSelector.IsEditable;
            if (node is System.Windows.Controls.ComboBox combo)
                return combo == PreviewRateSelector && !combo.IsDropDownOpen && !combo.IsEditable;
        }
        return true;
    }

    /// <summary>
    /// Unlike CanUseTransportShortcut, any ComboBox counts as editing input, so Delete stays
    /// blocked even when PreviewRateSelector has focus.
    /// </summary>
    internal static bool IsEditingInput(DependencyObject? element)
    {
        for (DependencyObject? node = element; node is not null; node = node is System.Windows.Media.Visual
            ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (node is System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.PasswordBox or System.Windows.Controls.ComboBox)
                return true;
        }
        return false;
    }
    private void SeekCursor(double seconds)
    {
        // A non-finite position leaves the cursor at its last valid position.
        if (!double.IsFinite(seconds))
            return;
        // Clamps to the player's duration, or to ReferenceDuration when there is no player. With
        // duration 30, a request of -2 gives 0 and a request of 45 gives 30.
        double duration = _player?.Duration ?? ReferenceDuration;
        Preview.PlaybackSeconds = Math.Clamp(seconds, 0, duration);
        _player?.Seek(Preview.PlaybackSeconds);
        // The reference start is rebased and its clock restarted, so reference time continues from
        // the new position.
        _referenceStart = Preview.PlaybackSeconds;
        if (_referencePlaying) _referenceClock.Restart();
        SynchronizeReference(force: true);
        UpdatePlaybackTime();
    }
    private void Ruler_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Capturing the mouse lets Ruler_MouseMove keep seeking while the pointer leaves the
        // ruler.
        SeekCursor(e.GetPosition(RulerHost).X / (40 * Preview.Scale));
        RulerHost.CaptureMouse();
        e.Handled = true;
    }
    private void Ruler_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (RulerHost.IsMouseCaptured && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            SeekCursor(e.GetPosition(RulerHost).X / (40 * Preview.Scale));
    }
    private void Ruler_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (RulerHost.IsMouseCaptured) { RulerHost.ReleaseMouseCapture(); e.Handled = true; } }
    /// <summary>
    /// Stores the playhead time and mouse x so DragDelta can seek relative to them.
    /// </summary>
    private void Playhead_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    { _cursorOrigin = Preview.PlaybackSeconds; _cursorMouseOrigin = Mouse.GetPosition(this).X; e.Handled = true; }
    private void Playhead_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Example: the cursor starts at 4 s and the mouse moves 80 px at Scale 1, so the seek goes
        // to 6 s.
        SeekCursor(_cursorOrigin + (Mouse.GetPosition(this).X - _cursorMouseOrigin) / (40 * Preview.Scale));
        e.Handled = true;
    }

    /// <summary>
    /// Refreshes once immediately, again on Loaded before the timer starts, and on each tick until
    /// the window closes.
    /// </summary>
    private void InitializeKeepAlive()
    {
        _keepAliveTimer.Tick += (_, _) => RefreshKeepAlive();
        Loaded += (_, _) => { RefreshKeepAlive(); _keepAliveTimer.Start(); };
        Closed += (_, _) => _keepAliveTimer.Stop();
        RefreshKeepAlive();
    }
    private void RefreshKeepAlive()
    {
        // Skipped while a keep-alive change is in progress, so the toggle is not overwritten
        // mid-operation.
        if (_keepAliveBusy) return;
        var state = DmxConnectionManager.Shared.State;
        EditorKeepAliveToggle.IsChecked = state.Enabled;
        EditorKeepAliveToggle.ToolTip = state.Description;
        EditorKeepAliveToggle.IsEnabled = true;
        if (state.Enabled && _playbackCancellation is null)
        {
            // Relies on ActivePort being set whenever keep-alive is enabled. It selects the
            // present device whose port matches, ignoring case.
            string activePort = DmxConnectionManager.Shared.ActivePort!;
            var present = PlaybackDevices.Devices.FirstOrDefault(device => device.IsPresent && string.Equals(device.Port, activePort, StringComparison.OrdinalIgnoreCase));
            if (present is not null) PlaybackDevices.SelectedDevice = present;
        }
        // Port controls stay locked while keep-alive holds the connection or while playback runs.
        PortControls.IsEnabled = !state.Enabled && _playbackCancellation is null;
        // Status text is only rewritten when neither DMX playback nor reference playback is
        // running.
        if (_playbackCancellation is null && !_referencePlaying)
            DesktopText.Set(OutputStatus, "Text", state.Enabled ? state.Description : DesktopText.Get("UI_DMX_output_disabled_c62b6c4d"));
    }
    private async void EditorKeepAlive_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_keepAliveBusy)
            return;
        // The click has already flipped IsChecked. Declining the confirmation re-syncs the toggle
        // from the real state.
        bool enable = EditorKeepAliveToggle.IsChecked == true;
        if (enable && !DmxKeepAliveConfirmation.Confirm(this))
        {
            RefreshKeepAlive();
            return;
        }
        _keepAliveBusy = true;
        // Controls stay disabled for the whole change and are restored in finally.
        PortControls.IsEnabled = EditorKeepAliveToggle.IsEnabled = PlayButton.IsEnabled = false;
        try
        {
            string? port = null;
            if (enable)
            {
                // When enabling, a fresh USB scan resolves the selected device's current port by
                // Id. When disabling, port stays null and is passed to SetKeepAlive.
                DmxUsbDevice selected = PlaybackDevices.SelectedDevice ?? throw new InvalidOperationException(DesktopText.Get("UI_Select_a_USB_DMX_interface_956ac90d"));
                var devices = await new DmxUsbDiscovery().ScanAsync(_playbackLifetime.Token);
                string? resolved = devices.FirstOrDefault(device => device.IsPresent && device.Id == selected.Id)?.Port;
                if (resolved is null)
                    throw new InvalidOperationException(DesktopText.Get("UI_The_selected_USB_DMX_interface_9a47c5ba"));
                port = resolved;
            }
            // Checks for window shutdown again before the connection change, which runs on the
            // thread pool.
            _playbackLifetime.Token.ThrowIfCancellationRequested();
            await Task.Run(() => DmxConnectionManager.Shared.SetKeepAlive(port), _playbackLifetime.Token);
        }
        catch (OperationCanceledException)
        {
            // Window shutdown cancelled the discovery; no user action is pending.
        }
        catch (Exception ex)
        {
            Preview.Status = DesktopText.Concat(DesktopText.Get("UI_Cannot_change_DMX_connection_52dfdc4a"), ex.Message);
        }
        finally
        {
            _keepAliveBusy = false;
            RefreshKeepAlive();
            // Play is re-enabled unless a running playback is already being cancelled.
            PlayButton.IsEnabled = _playbackCancellation is null || !_playbackCancellation.IsCancellationRequested;
        }
    }

    private byte[] LiveFrame()
    {
        // Index 0 is never written, and addresses 1 to 512 index the array directly. An all-zero
        // frame is returned unless exactly one segment is selected and still belongs to its track.
        var frame = new byte[513];
        if (!Preview.IsSingleSelection || Preview.SelectedTrack is not { } track
            || Preview.SelectedSegment is not { } segment || !track.Segments.Contains(segment))
            return frame;
        // _keyframeLiveState, when set, replaces the selected segment's values for the preview.
        DmxTimelineSegment value = _keyframeLiveState ?? segment;
        // A group track expands to every non-group fixture sharing its GroupName, and a fixture
        // track yields only itself.
        IEnumerable<SoundBoard.App.ViewModels.DmxTimelineTrack> fixtures = track.IsGroup
            ? Preview.Tracks.Where(fixture => !fixture.IsGroup && fixture.GroupName == track.GroupName)
            : new[] { track };
        foreach (var fixture in fixtures)
        {
            var group = Preview.Tracks.FirstOrDefault(candidate => candidate.IsGroup && candidate.GroupName == fixture.GroupName);
            // Levels are evaluated at the segment's start. The live values go in as the fixture
            // segment or the group segment, depending on which kind of track is selected.
            foreach (var (channel, level) in DmxGroupEvaluation.Evaluate(fixture, group, segment.Start, track.IsGroup ? null : value, track.IsGroup ? value : null))
            {
                // Example: fixture address 10, channel 3 gives slot 12. Slots outside 1 to 512 are
                // dropped, and levels are clamped to 0 to 255.
                int address = fixture.Address + channel - 1;
                if (address is >= 1 and <= 512) frame[address] = (byte)Math.Clamp(level, 0, 255);
            }
        }
        return frame;
    }
    private async void LivePreview_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A second click while the preview runs cancels it. The toggle stays disabled until
        // finally resets it.
        if (_livePreview)
        {
            _playbackCancellation?.Cancel();
            LivePreviewToggle.IsEnabled = false;
            return;
        }
        // The toggle is unchecked up front so it shows checked only once the preview has actually
        // started.
        LivePreviewToggle.IsChecked = false;
        if (UsbDmxEnabledToggle.IsChecked != true || _playbackCancellation is not null || _referencePlaying || !Preview.IsSingleSelection)
            return;
        var device = PlaybackDevices.SelectedDevice;
        if (device is null || !device.IsPresent)
        {
            Preview.Status = DesktopText.Get("UI_Select_an_available_USB_DMX_d617b8c9");
            new AppDialog(Preview.Status, DesktopText.Get("UI_Live_DMX_preview_5da89e47"), MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK) { Owner = this }.ShowDialog();
            return;
        }
        // Validates the current tracks as a document before any output is opened, and reports the
        // first error in the status.
        try { DmxTimelineStore.Validate(new DmxTimelineDocument(1, Preview.Name, Preview.Tracks.ToList(), Preview.Loop)); }
        catch (Exception ex) { Preview.Status = ex.Message; return; }
        if (!Confirm(DesktopText.Get("UI_Enable_live_DMX_preview_Changes_41382c81"), DesktopText.Get("UI_Live_DMX_preview_5da89e47")))
            return;
        _livePreview = true;
        // Setting _playbackCancellation also blocks drags, Delete, USB discovery refreshes and
        // port controls for the duration of the preview.
        _playbackCancellation = new CancellationTokenSource();
        LivePreviewToggle.IsChecked = true;
        SetEditingEnabled(false);
        InspectorControls.IsEnabled = true;
        PlayButton.IsEnabled = false;
        CanPauseTimeline = false;
        StopButton.IsEnabled = true;
        try
        {
            var devices = await new DmxUsbDiscovery().ScanAsync(_playbackCancellation.Token);
            var current = devices.FirstOrDefault(d => d.Id == device.Id && d.IsPresent)
                ?? throw new InvalidOperationException(DesktopText.Get("UI_DMX_interface_disconnected_d58383d1"));
            // Both callbacks go through Dispatcher.Invoke, so the status update and LiveFrame run
            // on the UI thread whichever thread RunAsync calls them from.
            await new DmxTestOutput().RunAsync(current.Port,
                () => Dispatcher.Invoke(() => OutputStatus.Text = DesktopText.Concat(DesktopText.Get("UI_Live_DMX_preview_on_a8c91895"), current.Port)),
                _playbackCancellation.Token, () => Dispatcher.Invoke(LiveFrame));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Preview.Status = DesktopText.Concat(DesktopText.Get("UI_Live_preview_failed_0dc7558b"), ex.Message); }
        finally
        {
            // Restores every control changed at start. If a close was requested during the
            // preview, the window closes here.
            _livePreview = false;
            _playbackCancellation.Dispose();
            _playbackCancellation = null;
            LivePreviewToggle.IsChecked = false;
            LivePreviewToggle.IsEnabled = true;
            SetEditingEnabled(true);
            PlayButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            RefreshKeepAlive();
            if (_closeAfterPlayback)
                Close();
        }
    }

    public SoundBoard.App.ViewModels.DmxDeviceSettingsViewModel PlaybackDevices { get; }

    private void PreviewRate_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!IsInitialized || PreviewRateSelector.SelectedIndex < 0) return;
        // Playback time is updated and the reference clock rebased at the old rate first, so
        // elapsed time is not rescaled by the new rate.
        UpdatePlaybackTime(); _referenceStart = Preview.PlaybackSeconds;
        if (_referencePlaying) _referenceClock.Restart();
        // Index n maps to (n + 1) / 4, so 0 gives 0.25, 3 gives 1.0 and 7 gives 2.0.
        _previewRate = (PreviewRateSelector.SelectedIndex + 1) / 4.0;
        if (_player is not null) _player.PlaybackRate = _previewRate;
        SynchronizeReference(force: true);
    }
    private bool CanPauseTimeline
    {
        get => _canPauseTimeline;
        set
        {
            _canPauseTimeline = value;
            // Content, tooltip and automation name switch together between the pause and play
            // variants.
            PlayButton.Content = value ? "\uE769" : "\uE768";
            DesktopText.Set(PlayButton, "ToolTip", value ? DesktopText.Get("UI_Pause_hold_current_scene_a9679688") : DesktopText.Get("UI_Play_resume_timeline_85be1e06"));
            DesktopText.SetAutomationName(PlayButton, value ? DesktopText.Get("UI_Pause_timeline_8c23ec9e") : DesktopText.Get("UI_Play_timeline_da5e7058"));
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
        // Unsubscribing first keeps a repeated Loaded from attaching the render handler twice.
        Loaded += (_, _) => { CompositionTarget.Rendering -= Playback_Rendering; CompositionTarget.Rendering += Playback_Rendering; };
        Closed += (_, _) =>
        {
            CompositionTarget.Rendering -= Playback_Rendering;
            // The player is globally owned; this window only releases its editor-owned resources.
            _referenceVideo?.CloseFromEditor();
            _playbackTimer.Stop();
            // Cancelling this source also cancels the linked discovery token and any pending
            // keep-alive or discovery awaits.
            _playbackLifetime.Cancel();
            _playbackLifetime.Dispose();
        };
    }
    private void UpdateUsbDiscovery()
    {
        // Discovery runs only while the window is loaded and USB DMX is enabled; otherwise it is
        // stopped.
        if (!IsLoaded || UsbDmxEnabledToggle.IsChecked != true)
        {
            StopUsbDiscovery();
            return;
        }
        // A non-null lifetime means discovery is already running, so a second call does not start
        // another timer.
        if (_usbDiscoveryLifetime is not null)
            return;
        // The token is linked to the window lifetime, so closing the window also cancels
        // discovery.
        _usbDiscoveryLifetime = CancellationTokenSource.CreateLinkedTokenSource(_playbackLifetime.Token);
        _usbDiscoveryTimer.Start();
        _ = RefreshUsbDiscoveryAsync();
    }

    private Task RefreshUsbDiscoveryAsync()
    {
        // Refreshes are skipped while playback or live preview holds the interface.
        if (_usbDiscoveryLifetime is null || _playbackCancellation is not null)
            return Task.CompletedTask;
        return PlaybackDevices.RefreshAsync(_usbDiscoveryLifetime.Token);
    }
    private void StopUsbDiscovery()
    {
        _usbDiscoveryTimer.Stop();
        _usbDiscoveryLifetime?.Cancel();
        _usbDiscoveryLifetime?.Dispose();
        _usbDiscoveryLifetime = null;
    }
    // Reference video advances on WPF's render cadence; the scene is refreshed on that same cadence.
    private void Playback_Rendering(object? sender, EventArgs e)
    {
        // Runs only while the playback timer is on and the reference is playing, or an unpaused
        // player exists.
        if (!_playbackTimer.IsEnabled || (!_referencePlaying && (_player is null || _paused)))
            return;
        UpdatePlaybackTime();
    }

    /// <summary>
    /// Keeps the advancing cursor in view while playback runs. Dragging and panning keep control.
    /// </summary>
    private void FollowPlaybackCursor()
    {
        if (!_referencePlaying && (_player is null || _paused || !_playbackTimer.IsEnabled))
            return;
        if (_panOrigin.HasValue || RulerHost.IsMouseCaptured || _activeThumb is not null ||
            Mouse.Captured is System.Windows.Controls.Primitives.Thumb)
            return;

        double viewport = TimelineScroll.ViewportWidth;
        if (!double.IsFinite(viewport) || viewport <= 0)
            return;

        // Example: viewport 1000 gives trailingLimit 800. With playhead 1900 and offset 1000, 900
        // > 800, so the view scrolls to 1100, capped at ScrollableWidth.
        double playhead = 160 + Preview.PlayheadOffset;
        double offset = TimelineScroll.HorizontalOffset;
        double trailingLimit = viewport * 0.8;
        if (playhead - offset > trailingLimit)
        {
            TimelineScroll.ScrollToHorizontalOffset(
                Math.Min(TimelineScroll.ScrollableWidth, Math.Max(0, playhead - trailingLimit)));
            return;
        }

        // With the playhead closer than 160 px (or a quarter of the viewport, if smaller) to the
        // left edge, the view scrolls back so the playhead sits 160 px from it.
        double leadingLimit = Math.Min(160, viewport * 0.25);
        if (playhead - offset < leadingLimit)
            TimelineScroll.ScrollToHorizontalOffset(Math.Max(0, playhead - 160));
    }
}
