using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

/// <summary>Pure timed-image state.</summary>
public sealed class TimedImagePlayback
{
    private readonly double _start;
    private readonly double _duration;
    private readonly double _audioStart;
    private readonly string _imagePath;
    private double _elapsed;
    private double? _endedAt;
    private bool _cancelled;

    public MediaButton Owner { get; }
    public string? VisiblePath { get; private set; }

    public TimedImagePlayback(MediaButton owner) :
        this(owner, owner.ActionImagePath, owner.ImageStartSeconds, owner.ImageDurationSeconds)
    {
    }

    /// <summary>
    /// Negative or non-finite start and duration are clamped to zero; a zero duration shows the
    /// image until the audio ends.
    /// </summary>
    public TimedImagePlayback(MediaButton owner, string content, double start, double duration)
    {
        Owner = owner;
        _audioStart = owner.StartTime;
        _imagePath = content;
        _start = double.IsFinite(start) ? Math.Max(0, start) : 0;
        _duration = double.IsFinite(duration) ? Math.Max(0, duration) : 0;
        Update(owner.StartTime, 0);
    }

    public void Update(double? absolutePosition, double clockSeconds)
    {
        if (_cancelled) return;
        if (_endedAt is not null)
        {
            // Once the audio has stopped, the image hides after the wall clock has covered the
            // rest of its window. Example: stopped at elapsed 3 at clock 10 with start 2 and
            // duration 5; it hides from clock 14.
            if (_duration > 0 && _elapsed + clockSeconds - _endedAt.Value >= _start + _duration)
                VisiblePath = null;
            return;
        }
        if (absolutePosition is not null)
        {
            _elapsed = Math.Max(0, absolutePosition.Value - _audioStart);
            VisiblePath = _elapsed >= _start && (_duration == 0 || _elapsed < _start + _duration) ?
                _imagePath : null;
        }
        else _endedAt = clockSeconds;
    }

    public void Cancel()
    {
        _cancelled = true;
        VisiblePath = null;
    }
}
