/*
 * Decides, on each playback progress report, whether the current playlist item should move to the
 * next track or restart its own loop, and when a crossfade should begin. It reads state held by
 * the media and audio services and uses the shared flags `_isSwitching`,
 * `_hasTriggeredProgression`, `_lastProgressionTriggerTime` and `_playlistSettingsGeneration`.
 * Once the fade window is reached, it either restarts the looping item with a crossfade or
 * schedules `ProcessCrossfadeTransition` after a delay. That scheduled call is dropped if the
 * media, its execution or the playlist settings have changed in the meantime.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.IO.Compression;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Views;
using SoundBoard.Auth;
using Color = System.Windows.Media.Color;
using MediaType = SoundBoard.App.Models.MediaType;
using MessageBox = System.Windows.MessageBox;

namespace SoundBoard.App.ViewModels
{
    public partial class MainWindowViewModel : BaseViewModel
    {
        /// <summary>
        /// Takes the total length and the current position in seconds, and does nothing until the
        /// position reaches the fade window near the item's end.
        /// </summary>
        private async void MonitorPlaybackProgression(double totalDuration, double currentPosition)
        {
            // A stop request, external sequencing or a decoder-side loop means something else
            // controls what plays next, so automatic progression stays out of the way.
            if (_mediaService.CurrentMedia?.Execution?.IsStopRequested == true
                || _mediaService.CurrentMedia?.Execution?.ExternalSequencing == true
                || _mediaService.CurrentMedia?.Execution?.DecoderLoopEnabled == true)
            {
                return;
            }

            var playlist = GetPlaybackPlaylist();
            // When the active playlist is not the one whose settings were last applied, its
            // playback settings are applied before its mode and flags are read.
            if (playlist != null && !ReferenceEquals(playlist, _playbackSettingsPlaylist))
                ApplyPlaylistPlaybackSettings(playlist, true, true);
            // `_hasTriggeredProgression` makes the trigger fire once per item, so the later
            // progress ticks inside the fade window do nothing.
            if (playlist == null || playlist.PlaybackMode == PlaybackMode.None || _isSwitching || _hasTriggeredProgression)
                return;
            if (!playlist.IsAutoAdvanceEnabled && _mediaService.CurrentMedia?.EffectiveLoopEnabled != true)
                return;

            // Triggers closer together than two seconds are ignored, even if the one-shot flag has
            // been cleared in the meantime.
            var timeSinceLastTrigger = DateTime.Now - _lastProgressionTriggerTime;
            if (timeSinceLastTrigger.TotalSeconds < 2.0)
                return;
            if (_audioService.IsGlobalCrossMediaCrossfade())
                return;
            if ((_mediaService as SoundBoard.App.Services.MediaService)?.IsCrossMediaCrossfade == true)
                return;

            var currentMedia = _mediaService.CurrentMedia;
            if (currentMedia == null)
                return;

            // Fade length falls back from the item's fade-out to the playlist crossfade, then to
            // 2.5 s. For example, a fade-out of 0 with a crossfade of 3 gives 3 s.
            var fadeOutDuration = currentMedia.FadeOutDuration > 0
                ? currentMedia.FadeOutDuration
                : playlist.CrossfadeDuration > 0 ? playlist.CrossfadeDuration : 2.5;
            var endTime = currentMedia.EndTime > 0 ? currentMedia.EndTime : totalDuration;
            // With an EndTime of 120 and a fade of 3, the window opens at 117 and lasts until 120.
            var fadeOutTriggerTime = endTime - fadeOutDuration;

            // A looping non-image item never advances to another track. It can only restart itself
            // with a crossfade, and only when mixing is enabled and the position is inside the
            // window.
            if (currentMedia.EffectiveLoopEnabled && currentMedia.MediaType != MediaType.Image)
            {
                if (playlist.IsMixOnTransitionEnabled && fadeOutDuration > 0
                    && currentPosition >= fadeOutTriggerTime && currentPosition < endTime)
                {
                    _hasTriggeredProgression = true;
                    _lastProgressionTriggerTime = DateTime.Now;
                    await RestartCurrentMediaLoopWithCrossfade(currentMedia, fadeOutDuration);
                }
                return;
            }

            if (!HasAutomaticNextPlayableTrack(playlist, currentMedia))
            {
                // With no next playable track, the flag is set so that later ticks stop checking
                // again.
                _hasTriggeredProgression = true;
                return;
            }

            if (playlist.IsMixOnTransitionEnabled && currentPosition >= fadeOutTriggerTime && currentPosition < endTime)
            {
                _hasTriggeredProgression = true;
                _lastProgressionTriggerTime = DateTime.Now;

                // The generation and execution are captured so that the delayed task can tell
                // whether settings or playback changed while it waited.
                var triggerGeneration = _playlistSettingsGeneration;
                var triggerExecution = currentMedia.Execution;
                _ = Task.Run(async () =>
                {
                    // The transition starts after 80% of the fade, so a 3 s fade waits 2400 ms.
                    await Task.Delay((int)(fadeOutDuration * 1000 * 0.8));
                    if (triggerGeneration != _playlistSettingsGeneration || triggerExecution?.IsStopRequested == true)
                        return;
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        var latestMedia = _mediaService.CurrentMedia;
                        // The check is repeated on the UI thread, because media, execution,
                        // switching state or generation may have changed after the delay.
                        var shouldAdvance = ReferenceEquals(latestMedia, currentMedia)
                            && ReferenceEquals(latestMedia.Execution, triggerExecution)
                            && !_isSwitching
                            && triggerGeneration == _playlistSettingsGeneration;
                        if (shouldAdvance)
                            _ = ProcessCrossfadeTransition(currentMedia);
                    });
                });
            }
        }
    }
}
