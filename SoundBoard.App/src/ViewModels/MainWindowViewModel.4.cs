/*
 * Answers a local API request, named by an action string and an optional button id, with an
 * HTTP-style status code and an anonymous payload. The read-only actions "execution", "buttons"
 * and "status" reply before any busy or button checks. Every other action must match exactly one
 * button and pass the busy, button-type and execution-id checks. It then branches into
 * pause/resume, stop, or a play path that runs PlayCommand. The play path sets _playbackApiBusy
 * and exposes the request as _pendingPlaybackOptions only while the command runs, and clears both
 * in finally, so overlapping calls meanwhile receive "app_busy".
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using SoundBoard.App;
using SoundBoard.App.Services;
using SoundBoard.App.Models;
using AuthSvc = SoundBoard.Auth;

namespace SoundBoard.App.ViewModels;

public partial class MainWindowViewModel : BaseViewModel
{
    public async Task<LocalApiReply> HandleLocalApiAsync(string action, Guid? id, PlaybackRequest? request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Checked before every action, including plain execution lookups, so nothing is answered
        // once closing has begun.
        if (_localApiClosing)
        {
            return new LocalApiReply(503, new { error = "shutting_down" });
        }

        // A null id or an unknown execution gives 404. This lookup runs before RefreshExecutions,
        // so it returns the stored snapshot as it stands.
        if (action == "execution")
        {
            return id.HasValue && _executions.TryGetValue(id.Value, out var run)
                ? new LocalApiReply(200, run.Snapshot())
                : new LocalApiReply(404, new { error = "execution_not_found" });
        }

        RefreshExecutions();
        // Placeholder buttons are left out unless they are DMX-only. A button listed in two
        // playlists appears twice here, which the check on matches.Length reports as ambiguous.
        var entries = Playlists.SelectMany(p => p.Buttons.Where(b => !b.IsPlaceholder || b.IsDmxOnly).Select(b => new { Playlist = p, Button = b })).ToArray();
        if (action == "buttons")
        {
            return new LocalApiReply(200, new
            {
                buttons = entries.Select(e => LocalButtonSnapshot(e.Playlist, e.Button)).ToArray()
            });
        }

        if (action == "status")
        {
            return new LocalApiReply(200, new
            {
                app = "ready",
                buttons = entries.Where(e => e.Button.IsPlaying || e.Button.IsPaused).Select(e => LocalButtonSnapshot(e.Playlist, e.Button)).ToArray()
            });
        }

        // With a null id no button matches, so a null id on any action below gives
        // "button_not_found".
        var matches = entries.Where(e => e.Button.Id == id).ToArray();
        if (matches.Length == 0)
        {
            return new LocalApiReply(404, new { error = "button_not_found" });
        }

        if (matches.Length > 1)
        {
            return new LocalApiReply(409, new { error = "ambiguous_button_id" });
        }

        // Any running sync, restore, drag, switch or play command makes every button-changing
        // action return 409 without touching playback.
        if (_playbackApiBusy
            || _manualCloudSyncInProgress
            || IsBackupRestoreInProgress
            || IsDraggingButton
            || _isSwitching
            || PlayCommand.IsRunning)
        {
            return new LocalApiReply(409, new { error = "app_busy" });
        }

        var button = matches[0].Button;
        if (button.ButtonType == MediaButtonType.PlaylistButton)
        {
            return new LocalApiReply(422, new { error = "not_a_media_button" });
        }

        // When a request names an execution, it must exist and still be the button's current run;
        // an older run of the same button gives "stale_execution".
        if (request?.ExecutionId is Guid executionId)
        {
            if (!_executions.TryGetValue(executionId, out var existing))
            {
                return new LocalApiReply(404, new { error = "execution_not_found" });
            }

            if (existing.ButtonId != button.Id || button.Execution?.ExecutionId != executionId)
            {
                return new LocalApiReply(409, new { error = "stale_execution" });
            }
        }

        if (action is "pause" or "resume")
        {
            if (request?.ExecutionId is null)
            {
                return new LocalApiReply(400, new { error = "execution_id_required" });
            }

            var execution = button.Execution;
            if (execution?.CanResume != true)
            {
                return new LocalApiReply(409, new { error = "execution_not_resumable" });
            }

            if (_mediaService is not MediaService media)
            {
                return new LocalApiReply(503, new { error = "playback_unavailable" });
            }

            var ownerPlaylist = Playlists.FirstOrDefault(p => p.Buttons.Contains(button));
            // Fade precedence: the request's milliseconds (1500 ms becomes 1.5), else the button's
            // own positive duration, else the owning playlist's crossfade when mixing is on, else
            // 0.
            var fadeOut = request.FadeOutMs is { } fadeOutMs
                ? fadeOutMs / 1000.0
                : button.FadeOutDuration > 0
                    ? button.FadeOutDuration
                    : ownerPlaylist?.IsMixOnTransitionEnabled == true ? ownerPlaylist.CrossfadeDuration : 0;
            var fadeIn = request.FadeInMs is { } fadeInMs
                ? fadeInMs / 1000.0
                : button.FadeInDuration > 0
                    ? button.FadeInDuration
                    : ownerPlaylist?.IsMixOnTransitionEnabled == true ? ownerPlaylist.CrossfadeDuration : 0;
            // Repeated calls succeed without side effects: pausing an already paused or pausing
            // button returns true, and resuming a button that is neither paused nor pausing also
            // returns true.
            var ok = action == "pause"
                ? button.IsPaused || button.IsFadingToPause || media.PauseForReplacement(button, fadeOut)
                : !button.IsPaused && !button.IsFadingToPause || ResumePausedButton(button,
                    request.FadeInMs is null && button.FadeInDuration <= 0
                    && ownerPlaylist?.IsMixOnTransitionEnabled != true
                        ? 0
                        : fadeIn);
            if (!ok)
            {
                return new LocalApiReply(409, new { error = "execution_not_resumable" });
            }

            RefreshExecutions();
            // execution is non-null here because CanResume had to be true.
            return new LocalApiReply(200, execution.Snapshot());
        }

        if (action == "stop")
        {
            var run = button.Execution;
            // A stop that is already in progress and not yet terminal is reported as fading_out
            // again rather than starting a second stop.
            if (run?.IsStopRequested == true && run.Terminal != true)
            {
                return new LocalApiReply(200, new
                {
                    action = "fading_out",
                    buttonId = id,
                    executionId = run.ExecutionId
                });
            }

            // With nothing playing or paused, the run, if any, is closed with "explicit_stop" and
            // no media call is made.
            if (!IsMediaButtonCurrentlyPlaying(button) && !button.IsPaused)
            {
                run?.Finish("explicit_stop");
                return new LocalApiReply(200, new
                {
                    action = "already_stopped",
                    buttonId = id,
                    executionId = run?.ExecutionId
                });
            }

            var stopPlaylist = Playlists.FirstOrDefault(p => p.Buttons.Contains(button));
            var fadeOut = request?.FadeOutMs is { } overrideFadeMs
                ? overrideFadeMs / 1000.0
                : button.FadeOutDuration > 0
                    ? button.FadeOutDuration
                    : stopPlaylist?.IsMixOnTransitionEnabled == true
                        ? stopPlaylist.CrossfadeDuration
                        : 0;
            // RequestStop is evaluated before the fade and pause conditions, so the run is marked
            // as stop-requested even when control falls through to the immediate stop below.
            if (run is not null && !run.Terminal && !button.IsDmxOnly
                && (button.MediaType == MediaType.Audio || button.MediaType == MediaType.Video)
                && run.RequestStop() && fadeOut > 0 && !button.IsPaused)
            {
                // The completion callback finishes the run with "explicit_stop" only if the
                // service no longer reports this run as running; otherwise it passes null.
                if (_mediaService is MediaService fadingMedia && fadingMedia.FadeForApiStop(button, fadeOut, () =>
                    run.Finish(fadingMedia.IsMediaButtonRunning(button, run) ? null : "explicit_stop")))
                {
                    await _dmxButtonPlayback.StopAsync(button);
                    return new LocalApiReply(200, new
                    {
                        action = "fading_out",
                        buttonId = id,
                        executionId = run.ExecutionId
                    });
                }
            }

            // Immediate stop: the run is finished and both pause flags are cleared before the
            // media and DMX stops. The returned executionId is read afterwards.
            run?.Finish("explicit_stop");
            button.PauseGeneration++;
            button.IsPaused = false;
            button.IsFadingToPause = false;
            StopMediaButtonFromRepeatedClick(button);
            await _dmxButtonPlayback.StopAsync(button);
            return new LocalApiReply(200, new
            {
                action = "stopped",
                buttonId = id,
                executionId = button.Execution?.ExecutionId
            });
        }

        // Pause, resume and stop have already returned above, so the DMX plan check only gates
        // starting playback.
        if (button.IsDmxOnly && !DmxAccess.CanPlay(button))
        {
            return new LocalApiReply(403, new
            {
                error = "dmx_plan_required",
                message = DmxButtonAccess.BlockedMessage
            });
        }

        // "play" on an active button does not restart it; it resumes it if paused and reports the
        // current execution. "restart" skips this branch.
        if (action == "play" && IsMediaButtonCurrentlyPlaying(button))
        {
            if (button.Execution?.IsStopRequested == true)
            {
                return new LocalApiReply(409, new { error = "execution_not_resumable" });
            }

            if (button.IsPaused)
            {
                ResumeMediaButtonFromRepeatedClick(button);
            }

            return new LocalApiReply(200, new
            {
                action = "already_active",
                buttonId = id,
                executionId = button.Execution?.ExecutionId,
                dmxExecutionId = _dmxButtonPlayback.GetExecutionId(button)
            });
        }

        // DMX-only buttons need no media file.
        if (!button.IsDmxOnly && (string.IsNullOrWhiteSpace(button.FilePath) || !File.Exists(button.FilePath)))
        {
            return new LocalApiReply(422, new
            {
                error = "media_file_missing"
            });
        }

        var maxButtons = GetEffectiveLimit("maxButtons", GuestMaxButtons);
        var maxPlaylists = GetEffectiveLimit("maxPlaylists", 3);
        // A limit of 0 disables that check, and only usage above the limit blocks. For example,
        // with maxPlaylists 3, four playlists give 403 while three pass.
        if (maxButtons > 0 && GetCurrentLimitUsage("maxButtons") > maxButtons
            || maxPlaylists > 0 && GetCurrentLimitUsage("maxPlaylists") > maxPlaylists)
        {
            return new LocalApiReply(403, new { error = "license_limit_exceeded" });
        }

        // Restart stops current media and DMX first, so PlayCommand starts from a stopped button.
        if (action == "restart" && (IsMediaButtonCurrentlyPlaying(button) || button.IsPaused))
        {
            StopMediaButtonFromRepeatedClick(button);
            await _dmxButtonPlayback.StopAsync(button);
        }

        _playbackApiBusy = true;
        _pendingPlaybackOptions = request;
        try
        {
            await PlayCommand.ExecuteAsync(button);
        }
        finally
        {
            _pendingPlaybackOptions = null;
            _playbackApiBusy = false;
        }

        // 202 is returned after PlayCommand completes, so the execution ids are read after
        // playback has been started.
        return new LocalApiReply(202, new
        {
            action = "accepted",
            buttonId = id,
            executionId = button.Execution?.ExecutionId,
            dmxPlaybackAccepted = DmxAccess.CanPlay(button),
            dmxExecutionId = _dmxButtonPlayback.GetExecutionId(button)
        });
    }
}
