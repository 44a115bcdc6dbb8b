/*
 * Actions for a repeated click; -1 inherits the playlist's setting.
 */
namespace SoundBoard.App.Models;

public enum RepeatedMediaButtonClickAction
{
    InheritFromPlaylist = -1,
    Restart = 0,
    Stop = 1,
    Pause = 2
}
