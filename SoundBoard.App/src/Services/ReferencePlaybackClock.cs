/*
 * Advances a playback position with elapsed time and steers it toward the latest reported
 * position, with Reset reseeding it and each Sample call sharing timestamps with the next.
 */
namespace SoundBoard.App.Services;

/// <summary>Extrapolates a palette's currently playing VLC reference between coarse media-position reports.</summary>
public sealed class ReferencePlaybackClock
{
    private double _reported = double.NaN, _position;
    private long _observedAt, _updatedAt;
    private bool _initialized;

    public void Reset(double position) { _position = position; _initialized = false; _reported = double.NaN; }

    public (double Seconds, bool CurrentlyPlaying) Sample(double mediaSeconds, long now, double rate, bool playing)
    {
        if (!_initialized) { _updatedAt = now; _initialized = true; }
        if (_reported != mediaSeconds) { _reported = mediaSeconds; _observedAt = now; }

        double elapsedSeconds = Math.Max(0, now - _updatedAt) / 1000d;
        _updatedAt = now;
        double sampleAge = Math.Max(0, now - _observedAt) / 1000d;
        // Playback counts as current only while the last changed report is under 0.3/rate seconds
        // old, and otherwise the position is held.
        bool currentlyPlaying = playing && sampleAge < 0.3 / rate;
        if (currentlyPlaying)
        {
            double advanced = elapsedSeconds * rate;
            double extrapolated = _position + advanced;
            double target = mediaSeconds + sampleAge * rate;
            // The correction is capped between undoing the whole step and adding 20% more, so the
            // position never moves backward past its previous value.
            _position = extrapolated + Math.Clamp((target - extrapolated) * elapsedSeconds / 0.25, -advanced, advanced * 0.2);
        }
        return (_position, currentlyPlaying);
    }
}
