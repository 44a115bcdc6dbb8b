using SoundBoard.App.Services;

namespace SoundBoard.App.Resources;

/// <summary>Texts of the main view model, looked up live so a language change shows at once.</summary>
public static class Strings
{
    public static string Toast_ButtonDeleted => DesktopText.Get(nameof(Toast_ButtonDeleted));
    public static string Toast_ButtonDeleteFailed => DesktopText.Get(nameof(Toast_ButtonDeleteFailed));
    public static string Toast_PlaylistDeleted => DesktopText.Get(nameof(Toast_PlaylistDeleted));
    public static string Dialog_DeletePlaylist => DesktopText.Get(nameof(Dialog_DeletePlaylist));
    public static string Dialog_ConfirmDelete => DesktopText.Get(nameof(Dialog_ConfirmDelete));
}
