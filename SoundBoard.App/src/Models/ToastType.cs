/*
 * Severity categories for toast notifications: success, warning, error, info.
 */
namespace SoundBoard.App.Models;

public enum ToastType
{
    Success,
    Warning,
    Error,
    Info
}
