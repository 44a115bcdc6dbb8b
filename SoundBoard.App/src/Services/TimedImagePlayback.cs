/*
 * Decides, from the audio position or from clock time, whether a button's action image should show
 * right now; callers poll Update and read VisiblePath, and Cancel hides the image for good.
 */
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

public sealed class TimedImagePlayback
{
    public MediaButton Owner { get; }
    public string? VisiblePath { get; private set; }
    private readonly double _start;
    private readonly double _duration;
    private readonly double _audioStart;
    private readonly string? _content;
    private double _elapsed;
    private double? _endedAt;
    private bool _cancelled;
    private readonly double _rate;

    public TimedImagePlayback(MediaButton owner) : this(owner, owner.ActionImagePath, owner.ImageStartSeconds, owner.ImageDurationSeconds) { }
    public TimedImagePlayback(MediaButton owner, string? content, double start, double duration)
    {
        Owner = owner;
        _rate = owner.Execution?.PlaybackRate ?? owner.ActivePlaybackRate;
        _audioStart = owner.StartTime;
        _content = content;
        // Non-finite values become 0 and negatives clamp to 0; a duration of 0 means the image
        // never times out.
        _start = double.IsFinite(start) ? Math.Max(0, start) : 0;
        _duration = double.IsFinite(duration) ? Math.Max(0, duration) : 0;
        Update(owner.StartTime, 0);
    }

    public void Update(double? absolutePosition, double clockSeconds)
    {
        if (_cancelled) return;
        if (_endedAt is not null)
        {
            // After audio ends, elapsed time is extrapolated from the clock at the captured rate:
            // last elapsed 4, ended at clock 100, rate 1, start 2, duration 3 gives 5 at clock
            // 101, so the image hides.
            if (_duration > 0 && _elapsed + ((clockSeconds - _endedAt.Value) * _rate) >= _start + _duration) VisiblePath = null;
            return;
        }
        if (absolutePosition is { } time)
        {
            _elapsed = Math.Max(0, time - _audioStart);
            // Example: audio start 10, image start 2, duration 3 and position 13 give elapsed 3,
            // inside [2, 5), so the image shows.
            VisiblePath = _elapsed >= _start && (_duration == 0 || _elapsed < _start + _duration) ? _content : null;
            return;
        }
        // A null position marks the end of audio; VisiblePath keeps its last value until a later
        // clock-based update.
        _endedAt = clockSeconds;
    }

    public void Cancel() { _cancelled = true; VisiblePath = null; }
}
