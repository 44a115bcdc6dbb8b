/*
 * Shows the program's own modal dialog through one Open path. Every helper builds an AppDialog and
 * lets Open choose its owner: the window passed in, else the active window, else the main window.
 * With no visible owner the dialog is centred on the screen, as happens for the startup warning
 * before any window is shown.
 */
using System.Windows;
using SoundBoard.App.Views;

namespace SoundBoard.App.Helpers;

/// <summary>Shows <see cref="AppDialog"/> over the given owner, else over the main window.</summary>
public static class DialogService
{
    public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultResult = MessageBoxResult.None)
        => Open(new AppDialog(message, title, buttons, icon, defaultResult), null);

    public static void Warning(string message, string title, Window? owner = null)
        => Open(new AppDialog(message, title, MessageBoxButton.OK, MessageBoxImage.Warning), owner);

    public static void Error(string message, string title, Window? owner = null)
        => Open(new AppDialog(message, title, MessageBoxButton.OK, MessageBoxImage.Error), owner);

    /// <summary>
    /// The custom buttons array is what the dialog shows; the OK argument only fills the standard
    /// parameter.
    /// </summary>
    public static MessageBoxResult ShowCustom(string message, string title, MessageBoxImage icon, AppDialogButton[] buttons, MessageBoxResult defaultResult, Window? owner = null)
        => Open(new AppDialog(message, title, MessageBoxButton.OK, icon, defaultResult, buttons), owner);

    private static MessageBoxResult Open(AppDialog dialog, Window? owner)
    {
        owner ??= Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
        // An owner that is hidden, or is the dialog itself, cannot own it, so the dialog centres
        // on the screen instead.
        if (owner is { IsVisible: true } && !ReferenceEquals(owner, dialog)) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        // Read after ShowDialog returns, once the user has closed the dialog.
        return dialog.Result;
    }
}
