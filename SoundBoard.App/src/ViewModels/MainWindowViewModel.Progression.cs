/*
 * Decides on each position update whether the playback playlist should advance or restart a
 * looping item with a crossfade. It returns early when the current execution is stopping,
 * externally sequenced or decoder-looped. It also returns early while switching, once a trigger
 * has fired, within two seconds of the last trigger, or during a cross-media crossfade. It first
 * reapplies settings if the playback playlist has changed. Inside the fade window before the end,
 * a looping non-image item restarts with a crossfade; otherwise, with mix-on-transition, playback
 * finishing is signalled on the UI dispatcher after a short delay.
 */
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using System;
using System.Threading.Tasks;

namespace SoundBoard.App.ViewModels;

public partial class MainWindowViewModel : BaseViewModel
{
    private async void CheckPlaylistProgression(double totalDuration, double currentPosition)
    {
        if (_mediaService.CurrentMedia?.Execution?.IsStopRequested == true
            || _mediaService.CurrentMedia?.Execution?.ExternalSequencing == true
            || _mediaService.CurrentMedia?.Execution?.DecoderLoopEnabled == true) return;

        var playlist = GetPlaybackPlaylist();
        if (playlist != null && playlist != _playbackSettingsPlaylist) ApplyPlaylistPlaybackSettings(playlist, true, true);
        if (playlist == null || playlist.PlaybackMode == PlaybackMode.None || _isSwitching || _hasTriggeredProgression) return;
        if (!playlist.IsAutoAdvanceEnabled && _mediaService.CurrentMedia?.EffectiveLoopEnabled != true) return;
        if ((DateTime.Now - _lastProgressionTriggerTime).TotalSeconds < 2) return;
        if (_audioService.IsGlobalCrossMediaCrossfade()) return;
        if ((_mediaService as MediaService)?.IsCrossMediaCrossfade ?? false) return;

        var currentMedia = _mediaService.CurrentMedia;
        if (currentMedia == null) return;

        // With FadeOutDuration 0, CrossfadeDuration 0, EndTime 0 and totalDuration 180, the fade
        // is 2.5 s, so the trigger window is 177.5 to just under 180.
        var fadeDuration = currentMedia.FadeOutDuration > 0 ? currentMedia.FadeOutDuration : playlist.CrossfadeDuration > 0 ? playlist.CrossfadeDuration : 2.5;
        var endTime = currentMedia.EndTime > 0 ? currentMedia.EndTime : totalDuration;
        var triggerPoint = endTime - fadeDuration;

        if (currentMedia.EffectiveLoopEnabled && currentMedia.MediaType != MediaType.Image)
        {
            if (!playlist.IsMixOnTransitionEnabled || fadeDuration <= 0 || currentPosition < triggerPoint || currentPosition >= endTime) return;
            _hasTriggeredProgression = true;
            _lastProgressionTriggerTime = DateTime.Now;
            await RestartCurrentMediaLoopWithCrossfade(currentMedia, fadeDuration);
            return;
        }

        // Setting the flag here makes later ticks stop at the early check instead of re-searching
        // for a next track.
        if (!HasAutomaticNextPlayableTrack(playlist, currentMedia))
        {
            _hasTriggeredProgression = true;
            return;
        }

        if (playlist.IsMixOnTransitionEnabled && currentPosition >= triggerPoint && currentPosition < endTime)
        {
            _hasTriggeredProgression = true;
            _lastProgressionTriggerTime = DateTime.Now;
            // The callback compares these values to drop the transition if settings were reapplied
            // or the media's execution changed during the delay.
            var triggerGeneration = _playlistSettingsGeneration;
            var triggerExecution = currentMedia.Execution;
            _ = Task.Run(async () =>
            {
                await Task.Delay(100);
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (triggerGeneration != _playlistSettingsGeneration) return;
                    var current = GetPlaybackPlaylist();
                    if (currentMedia != _mediaService.CurrentMedia
                        || current == null
                        || triggerExecution != currentMedia.Execution
                        || currentMedia.Execution?.IsStopRequested == true
                        || currentMedia.Execution?.ExternalSequencing == true
                        || !current.IsAutoAdvanceEnabled
                        || current.PlaybackMode == PlaybackMode.None
                        || !current.IsMixOnTransitionEnabled) return;
                    OnPlaybackFinished();
                });
            });
        }
    }
}
