/*
 * Media categories: audio, video, or still image.
 */
namespace SoundBoard.App.Models;

public enum MediaType
{
    Audio,
    Video,
    Image
}
