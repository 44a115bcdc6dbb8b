/*
 * Picks the overlay text, or the label when that is blank, trimmed for printing.
 */
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

public static class PrintText
{
    public static string ForButton(MediaButton button) =>
        (string.IsNullOrWhiteSpace(button.OverlayText) ? button.Label : button.OverlayText)?.Trim() ?? "";
}
