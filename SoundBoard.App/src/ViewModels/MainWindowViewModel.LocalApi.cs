/*
 * Serves local API commands by turning an action string, an optional button id and request options
 * into playback changes. Each command returns a `LocalApiReply` that carries an HTTP-style status
 * and an anonymous payload. The checks run in order: shutdown, execution lookup, listings, button
 * resolution, busy state and execution staleness. After those come pause/resume, stop, and finally
 * the play and restart path, which also enforces DMX and license limits. Request options reach
 * `PlayCommand` through `_pendingPlaybackOptions`, and `_playbackApiBusy` is held while it runs.
 */
using System;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace SoundBoard.App.ViewModels
{
    public partial class MainWindowViewModel
    {
        public async Task<LocalApiReply> HandleLocalApiCommandAsync(string action, Guid? id, PlaybackRequest? request, CancellationToken token)
        {
            // Cancellation is checked only here on entry, so a command that has passed this point
            // runs to completion.
            token.ThrowIfCancellationRequested();
            if (_localApiClosing) return new LocalApiReply(503, new { error = "shutting_down" });
            // Executions are refreshed before any lookup, so `_executions` and the snapshots
            // reflect current playback.
            RefreshExecutions();
            if (action == "execution")
            {
                if (!id.HasValue || !_executions.TryGetValue(id.Value, out var run)) return new LocalApiReply(404, new { error = "execution_not_found" });
                return new LocalApiReply(200, run.Snapshot());
            }
            // Placeholder buttons are skipped unless they are DMX-only. The same button id
            // appearing in several playlists produces multiple entries.
            var entries = Playlists.SelectMany(p => p.Buttons.Where(b => !b.IsPlaceholder || b.IsDmxOnly).Select(b => new { Playlist=p, Button=b })).ToArray();
            if (action == "buttons") return new LocalApiReply(200, new { buttons = entries.Select(e => DescribeButton(e.Playlist, e.Button)).ToArray() });
            if (action == "status") return new LocalApiReply(200, new { status="ready", executions = entries.Where(e=>e.Button.IsPlaying||e.Button.IsPaused).Select(e=>DescribeButton(e.Playlist, e.Button)).ToArray() });
            var matches = entries.Where(e=>e.Button.Id==id).ToArray();
            if (matches.Length == 0) return new LocalApiReply(404, new { error="button_not_found" });
            // An id found in more than one playlist cannot be resolved to a single button, so the
            // command is refused with 409.
            if (matches.Length > 1) return new LocalApiReply(409, new { error="ambiguous_button_id" });
            // While a play, sync, restore, drag or switch is in progress, the command is rejected
            // and not queued.
            if (_playbackApiBusy || _manualCloudSyncInProgress || IsBackupRestoreInProgress || IsDraggingButton || _isSwitching || PlayCommand.IsRunning) return new LocalApiReply(409, new { error="app_busy" });
            var button = matches[0].Button;
            if (button.ButtonType==MediaButtonType.PlaylistButton) return new LocalApiReply(422, new { error="not_a_media_button" });
            // An ExecutionId in the request must be known and must still be the button's current
            // execution. Otherwise the request targets a run that has been replaced.
            if (request?.ExecutionId is Guid requested)
            {
                if (!_executions.TryGetValue(requested, out var target)) return new LocalApiReply(404, new { error="execution_not_found" });
                if (target.ButtonId!=button.Id || button.Execution?.ExecutionId!=requested) return new LocalApiReply(409, new { error="stale_execution" });
            }
            if (action is "pause" or "resume")
            {
                if (request?.ExecutionId is not { } pausedExecutionId) return new LocalApiReply(400, new { error="execution_id_required" });
                if (button.Execution is not { } currentExecution || !currentExecution.CanResume) return new LocalApiReply(409, new { error="execution_not_resumable" });
                if (_mediaService is not MediaService mediaService) return new LocalApiReply(503, new { error="playback_unavailable" });
                var host = Playlists.FirstOrDefault(p => p.Buttons.Contains(button));
                // Fade time comes from the request in milliseconds, converted to seconds, then
                // from the button, then from the playlist crossfade if mixing is enabled, and
                // otherwise 0. For example, a FadeOutMs of 1500 gives 1.5 s.
                var fadeOut = request.FadeOutMs is { } fadeOutMilliseconds ? fadeOutMilliseconds / 1000d : button.FadeOutDuration > 0 ? button.FadeOutDuration : host?.IsMixOnTransitionEnabled == true ? host.CrossfadeDuration : 0;
                var fadeIn = request.FadeInMs is { } fadeInMilliseconds ? fadeInMilliseconds / 1000d : button.FadeInDuration > 0 ? button.FadeInDuration : host?.IsMixOnTransitionEnabled == true ? host.CrossfadeDuration : 0;
                // Pause and resume are idempotent. A button that is already paused or fading to
                // pause counts as a successful pause, and one that is not paused counts as a
                // successful resume.
                var changed = action == "pause"
                    ? button.IsPaused || button.IsFadingToPause || mediaService.PauseForReplacement(button, fadeOut)
                    : !button.IsPaused && !button.IsFadingToPause || ResumePausedButton(button, fadeIn);
                if (!changed) return new LocalApiReply(409, new { error="execution_not_resumable" });
                RefreshExecutions();
                return new LocalApiReply(200, currentExecution.Snapshot());
            }
            if (action == "stop")
            {
                var activeRun = button.Execution;
                // A stop that is already in progress on a live run is reported as still fading
                // out, and no second stop is started.
                if (activeRun?.IsStopRequested == true && !activeRun.Terminal) return new LocalApiReply(200, new { changedState="fading_out", id, executionId=activeRun.ExecutionId });
                // Nothing is playing or paused, so the run is only marked finished.
                if (!IsMediaButtonCurrentlyPlaying(button) && !button.IsPaused)
                {
                    activeRun?.Finish("explicit_stop");
                    return new LocalApiReply(200, new { changedState="already_stopped", id, executionId=activeRun?.ExecutionId });
                }
                var host = Playlists.FirstOrDefault(p => p.Buttons.Contains(button));
                var fadeOut = request?.FadeOutMs is { } fadeOutMs ? fadeOutMs / 1000d : button.FadeOutDuration > 0 ? button.FadeOutDuration : host?.IsMixOnTransitionEnabled == true ? host.CrossfadeDuration : 0;
                // This callback acts only when the button still holds the same execution, so a run
                // started during the fade is not stopped.
                void FinishApiStop()
                {
                    if (!ReferenceEquals(button.Execution,activeRun)) return;
                    activeRun!.Finish("explicit_stop");
                    button.PauseGeneration++;
                    button.IsPaused=false;
                    button.IsFadingToPause=false;
                    StopMediaButtonFromRepeatedClick(button);
                }
                // The chain short-circuits. RequestStop is called only for a live, non-DMX-only
                // audio or video run, and it is called before the fade and pause checks, so a run
                // can be marked stop-requested and then still take the immediate-stop path below.
                var graduallyStopped = activeRun is { Terminal: false } && !button.IsDmxOnly && button.MediaType is MediaType.Audio or MediaType.Video
                    && activeRun.RequestStop() && fadeOut > 0 && !button.IsPaused && _mediaService is MediaService mediaService && mediaService.FadeForApiStop(button, fadeOut, () =>
                    {
                        // The fade-completion callback may arrive off the UI thread, so it is
                        // marshalled to the dispatcher when one exists.
                        var dispatcher = Application.Current?.Dispatcher;
                        if (dispatcher != null)
                        {
                            dispatcher.BeginInvoke((Action)FinishApiStop);
                            return;
                        }
                        FinishApiStop();
                    });
                if (graduallyStopped)
                {
                    // The DMX side is stopped at once, while the media keeps fading out.
                    await _dmxButtonPlayback.StopAsync(button);
                    return new LocalApiReply(200, new { changedState="fading_out", id, executionId=activeRun!.ExecutionId });
                }
                activeRun?.Finish("explicit_stop");
                button.PauseGeneration++;
                button.IsPaused=false;
                button.IsFadingToPause=false;
                StopMediaButtonFromRepeatedClick(button);
                await _dmxButtonPlayback.StopAsync(button);
                // The execution id is read after the stop, so it reflects whatever execution the
                // button holds now.
                return new LocalApiReply(200, new { changedState="stopped", id, executionId=button.Execution?.ExecutionId });
            }
            if (button.IsDmxOnly && !DmxAccess.CanPlay(button)) return new LocalApiReply(403, new { error="dmx_plan_required", message = DmxButtonAccess.BlockedMessage });
            // Play on an already active button resumes it if it is paused and reports
            // already_active. A pending stop is answered with 409.
            if (action=="play" && IsMediaButtonCurrentlyPlaying(button)) { if (button.Execution?.IsStopRequested==true) return new LocalApiReply(409,new{error="execution_not_resumable"}); if (button.IsPaused) ResumeMediaButtonFromRepeatedClick(button); return new LocalApiReply(200,new{result="already_active",buttonId=id,executionId=button.Execution?.ExecutionId,dmxExecutionId=_dmxButtonPlayback.GetExecutionId(button)}); }
            // Non-DMX buttons need an existing media file before playback is attempted.
            if (!button.IsDmxOnly && (string.IsNullOrWhiteSpace(button.FilePath) || !File.Exists(button.FilePath))) return new LocalApiReply(422,new{error="media_file_missing"});
            var maxButtons=GetEffectiveLimit("maxButtons",GuestMaxButtons);
            var maxPlaylists=GetEffectiveLimit("maxPlaylists",3);
            // A limit of 0 turns the check off. Only usage above the limit is refused, so usage
            // exactly at the limit is allowed.
            if ((maxButtons>0&&GetCurrentLimitUsage("maxButtons")>maxButtons)||(maxPlaylists>0&&GetCurrentLimitUsage("maxPlaylists")>maxPlaylists)) return new LocalApiReply(403,new{error="license_limit_exceeded"});
            // Restart stops the media and the DMX first, then falls through to the normal play
            // path.
            if (action=="restart" && (IsMediaButtonCurrentlyPlaying(button) || button.IsPaused)) { StopMediaButtonFromRepeatedClick(button); await _dmxButtonPlayback.StopAsync(button); }
            // The options are handed to `PlayCommand` through a field, and the finally block
            // clears them and the busy flag even if playback throws.
            _playbackApiBusy=true;_pendingPlaybackOptions=request;
            try { await PlayCommand.ExecuteAsync(button); }
            finally { _pendingPlaybackOptions=null;_playbackApiBusy=false; }
            // 202 means the play was started. The execution ids are read after `PlayCommand`
            // completes, so they belong to the new run.
            return new LocalApiReply(202, new { result="accepted", buttonId=id, executionId=button.Execution?.ExecutionId, dmxRequested=DmxAccess.CanPlay(button), dmxExecutionId=_dmxButtonPlayback.GetExecutionId(button) });

            // The same button shape is used by the buttons and status listings.
            object DescribeButton(Playlist playlist, MediaButton mediaButton)
                => new { buttonId=mediaButton.Id, playlistId=playlist.Id, name=mediaButton.DisplayName, type=mediaButton.MediaType.ToString(), isPlaying=mediaButton.IsPlaying, isPaused=mediaButton.IsPaused, fileKey=mediaButton.FileKey, executionId=mediaButton.Execution?.ExecutionId, terminalStatus=mediaButton.Execution?.TerminalStatus };
        }
    }
}
