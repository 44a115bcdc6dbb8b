/*
 * Kinds of button: a single media button or a playlist button.
 */
namespace SoundBoard.App.Models;

public enum MediaButtonType
{
    MediaButton,
    PlaylistButton
}
