/*
 * Playback ordering modes: sequence, shuffle, or none.
 */
namespace SoundBoard.App.Models;

public enum PlaybackMode
{
    Sequence,
    Shuffle,
    None
}
