/*
 * Immutable record of a playback position, playing flag, revision and capture time; Rate defaults
 * to 1.0.
 */
namespace SoundBoard.App.Services;

public sealed record EspPlaybackSnapshot(
    double PositionMs,
    bool Playing,
    long Revision,
    double CapturedMs,
    double Rate = 1.0);
