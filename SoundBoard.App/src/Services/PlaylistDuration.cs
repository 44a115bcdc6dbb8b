/*
 * Totals the playable seconds of a playlist's media buttons, trimming audio and video by their
 * start and end times and taking DMX-only lengths from a timeline lookup the caller supplies,
 * while counting looped entries and entries whose length cannot be known.
 */
using SoundBoard.App.Models;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

public static class PlaylistDuration
{
    public static PlaylistDurationSummary Calculate(Playlist playlist, Func<Guid, DmxTimelineDocument?> timeline)
    {
        double seconds = 0;
        int counted = 0, looped = 0, unknown = 0;
        foreach (var button in playlist?.Buttons ?? [])
        {
            if (button.IsPlaceholder || button.ButtonType != MediaButtonType.MediaButton) continue;
            double duration;
            bool loop = button.IsLoopEnabled;
            if (!string.IsNullOrWhiteSpace(button.FilePath) && button.MediaType is MediaType.Audio or MediaType.Video)
            {
                double start = Finite(button.StartTime), fileLength = Finite(button.FileDurationSeconds), end = Finite(button.EndTime);
                // With neither a file length nor an end time, the length is unknown, and a looping
                // button is also tallied as looped but adds no seconds.
                if (fileLength == 0 && end == 0) { unknown++; if (!loop) continue; looped++; continue; }
                // The end time caps the file length when both are set: start 5, length 60 and end
                // 30 give 25 seconds, while end 0 gives 55.
                duration = Math.Max(0, (end > 0 ? fileLength > 0 ? Math.Min(fileLength, end) : end : fileLength) - start);
            }
            else if (button.IsDmxOnly && button.DmxTimelineId is { } id)
            {
                var doc = timeline(id);
                if (doc == null) { unknown++; continue; }
                duration = doc.Tracks.SelectMany(t => t.Segments).Select(s => Finite(s.Start) + Finite(s.Duration)).DefaultIfEmpty(0).Max();
                loop = doc.Loop;
            }
            else continue;
            seconds += duration; counted++; if (loop) looped++;
        }
        return new(seconds, counted, looped, unknown, playlist?.IsLoopEnabled == true);
    }

    private static double Finite(double value) => double.IsFinite(value) ? Math.Max(0, value) : 0;
}
