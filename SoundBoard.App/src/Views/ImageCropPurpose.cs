/*
 * Purpose of an image crop: a cover or a media image.
 */
namespace SoundBoard.App.Views;

public enum ImageCropPurpose
{
    Cover,
    MediaImage
}
