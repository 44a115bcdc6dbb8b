using System.Windows;
using Microsoft.Win32;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

/// <summary>Timeline playback on the USB adapter and ESP nodes, and the reference media with its waveform.</summary>
public partial class DmxEditorWindow
{
    /// <summary>How far the cursor can go without a player: the reference media or the last segment end.</summary>
    private double ReferenceDuration =>
        Math.Max(Preview.ReferenceDuration, Preview.Tracks.SelectMany(t => t.Segments).Select(s => s.Start + s.Duration).DefaultIfEmpty(0).Max());

    /// <summary>
    /// Plays from the cursor, or pauses and resumes what plays. With no output chosen only the
    /// cursor and the reference media run.
    /// </summary>
    private async void PlayTimeline_Click(object sender, RoutedEventArgs e)
    {
        if (_livePreview) return;
        if (_player != null)
        {
            if (_paused) _player.Resume(); else _player.Pause();
            _paused = !_paused;
            CanPauseTimeline = !_paused;
            SynchronizeReference(force: true);
            return;
        }
        var usb = UsbDmxEnabledToggle.IsChecked == true;
        var esp = EspDmxEnabledToggle.IsChecked == true;
        if (!usb && !esp)
        {
            if (_referencePlaying) { UpdatePlaybackTime(); _referenceClock.Reset(); }
            else if (ReferenceDuration > 0) { _referenceStart = Preview.PlaybackSeconds >= ReferenceDuration ? 0 : Preview.PlaybackSeconds; _referenceClock.Restart(); }
            else return;
            _referencePlaying = !_referencePlaying;
            _referencePaused = !_referencePlaying;
            CanPauseTimeline = _referencePlaying;
            StopButton.IsEnabled = true;
            if (_referencePlaying) _playbackTimer.Start(); else _playbackTimer.Stop();
            SynchronizeReference(force: true);
            return;
        }
        if (_referencePlaying || _referencePaused) StopReferencePreview();
        if (!ApplySegmentProperties()) return;
        DmxTimelinePlayer player;
        try { player = new(new(1, Preview.Name, Preview.Tracks.ToList(), Preview.Loop, _referenceVideoPath)) { PlaybackRate = _previewRate }; }
        catch (Exception ex) { Preview.Status = ex.Message; return; }
        var start = Preview.PlaybackSeconds >= player.Duration ? 0 : Preview.PlaybackSeconds;
        var device = PlaybackDevices.SelectedDevice;
        if (usb && device is not { IsPresent: true }) { Preview.Status = DesktopText.Get("UI_Select_an_available_USB_DMX_d617b8c9"); return; }
        // The nodes play the copy of the timeline saved to them, found by its library id.
        if (esp && _libraryId is null) { Preview.Status = DesktopText.Get("DMX_EditorSaveFirst"); return; }
        player.Seek(start);
        _player = player;
        _paused = false;
        _playbackCancellation = new();
        var token = _playbackCancellation.Token;
        SetEditingEnabled(false);
        CanPauseTimeline = true;
        StopButton.IsEnabled = true;
        Preview.Status = "";
        void Warn(string message) => Dispatcher.BeginInvoke(() => Preview.Status = message);
        void Ready() => Dispatcher.BeginInvoke(() => DesktopText.Set(OutputStatus, "Text", DesktopText.Get("Dmx_PlaybackRunning")));
        try
        {
            var targets = esp ? new EspPlaybackTargets(_library.Root).Load() : [];
            var service = new EspDmxDeviceService();
            _playbackTimer.Start();
            SynchronizeReference(force: true);
            if (usb && esp) await DmxCombinedPlayback.RunAsync(player, device!.Port, new EspPlaybackCoordinator(service, _editorNetwork), targets, _libraryId!.Value, () => { }, Ready, token, start, Warn);
            else if (usb) await player.RunAsync(device!.Port, Ready, token, start);
            else await new DmxEditorPlayback(service, _editorNetwork).RunAsync(targets, _libraryId!.Value, start, _ => { }, Ready, token, Warn, player);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Preview.Status = DesktopText.Concat(DesktopText.Get("UI_Playback_error_d6fed302"), ex.Message); }
        finally
        {
            _playbackTimer.Stop();
            UpdatePlaybackTime();
            _player = null;
            _paused = false;
            _playbackCancellation.Dispose();
            _playbackCancellation = null;
            CanPauseTimeline = false;
            SetEditingEnabled(true);
            StopButton.IsEnabled = false;
            SynchronizeReference(force: true);
            RefreshKeepAlive();
            if (_closeAfterPlayback) Close();
        }
    }

    /// <summary>Stop ends playback (or the live preview) where it is; Rewind also returns the cursor to 0.</summary>
    private void StopPlayback_Click(object sender, RoutedEventArgs e)
    {
        _playbackCancellation?.Cancel();
        StopReferencePreview();
        if (ReferenceEquals(sender, RewindButton)) SeekCursor(0);
    }

    private void StopReferencePreview()
    {
        if (!_referencePlaying && !_referencePaused) return;
        UpdatePlaybackTime();
        _referencePlaying = _referencePaused = false;
        _referenceClock.Reset();
        _playbackTimer.Stop();
        CanPauseTimeline = false;
        if (_playbackCancellation == null) StopButton.IsEnabled = false;
        SynchronizeReference(force: true);
    }

    private void SynchronizeReference(bool force) =>
        _referenceVideo?.Synchronize(Preview.PlaybackSeconds, _referencePlaying || _player != null && !_paused, ReferenceDuration, force, _previewRate);

    private void LogReferenceCommand(string name) => _referenceVideo?.LogSync(name);

    /// <summary>Locks the document, fixtures, segment tools and inspector while the timeline plays.</summary>
    private void SetEditingEnabled(bool enabled)
    {
        foreach (var part in new UIElement[] { DocumentControls, FixtureControls, SegmentTools, InspectorControls })
            part.IsEnabled = enabled;
    }

    private void RefreshPorts_Click(object sender, RoutedEventArgs e)
    {
        if (_playbackCancellation == null) _ = PlaybackDevices.RefreshAsync(_playbackLifetime.Token);
    }

    private void BrowseReferenceVideo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = $"{DesktopText.Get("Dmx_ReferenceMediaFiles")}|*.mp4;*.mov;*.mkv;*.avi;*.wmv;*.webm;*.mp3;*.wav", CheckFileExists = true };
        if (dialog.ShowDialog(this) == true) LoadReferenceVideo(dialog.FileName);
    }

    private void RemoveReferenceVideo_Click(object sender, RoutedEventArgs e) => LoadReferenceVideo(null);

    /// <summary>
    /// Attaches the reference media: its window follows the cursor and its waveform is read under
    /// the timeline. Null detaches it.
    /// </summary>
    private void LoadReferenceVideo(string? path)
    {
        ClearWaveform();
        StopReferencePreview();
        _referenceVideoPath = path;
        Preview.ReferenceDuration = 0;
        DesktopText.Set(ReferenceMediaStatus, "Content", path is null ? DesktopText.Get("Dmx_NoReferenceMedia") : Path.GetFileName(path));
        if (path is null || !File.Exists(path))
        {
            _referenceVideo?.CloseFromEditor();
            _referenceVideo = null;
            if (path != null) Preview.Status = DesktopText.Get("DMX_ReferenceNotPresent");
            return;
        }
        try
        {
            if (_referenceVideo == null)
            {
                LibVLCSharp.Shared.Core.Initialize();
                _referenceVideo = new DmxVideoReferenceWindow { Owner = this, DiagnosticTimelineJson = Snapshot };
                _referenceVideo.PlayRequested += () => { if (!CanPauseTimeline) PlayTimeline_Click(this, new RoutedEventArgs()); };
                _referenceVideo.PauseRequested += () => { if (CanPauseTimeline) PlayTimeline_Click(this, new RoutedEventArgs()); };
                _referenceVideo.StopRequested += () => StopPlayback_Click(this, new RoutedEventArgs());
                _referenceVideo.SeekRequested += SeekCursor;
                _referenceVideo.DurationChanged += seconds => Preview.ReferenceDuration = seconds;
                _referenceVideo.Failed += message => Preview.Status = message;
                _referenceVideo.Show();
            }
            _referenceVideo.LoadVideo(path, Preview.PlaybackSeconds);
        }
        catch (Exception ex) { Preview.Status = DesktopText.Concat(DesktopText.Get("UI_Cannot_open_this_reference_media_b6c31e81"), ex.Message); }
        LoadWaveform(path);
    }

    private async void LoadWaveform(string path)
    {
        var cancellation = _waveformCancellation = new CancellationTokenSource();
        WaveformName.Text = Path.GetFileName(path);
        WaveformProgress.IsIndeterminate = true;
        try
        {
            var waveform = await Task.Run(() => DmxWaveformReader.Read(path, cancellation.Token), cancellation.Token);
            ReferenceWaveform.Waveform = waveform;
            ReferenceWaveform.PixelsPerSecond = 40 * Preview.Scale;
            Preview.WaveformDuration = waveform.Peaks.Length * waveform.SecondsPerPeak;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!cancellation.IsCancellationRequested) Preview.Status = ex.Message; }
        finally { if (!cancellation.IsCancellationRequested) WaveformProgress.IsIndeterminate = false; }
    }

    private void ClearWaveform()
    {
        _waveformCancellation?.Cancel();
        _waveformCancellation = null;
        ReferenceWaveform.Waveform = null;
        WaveformName.Text = "";
        WaveformProgress.IsIndeterminate = false;
        Preview.WaveformDuration = 0;
    }
}
