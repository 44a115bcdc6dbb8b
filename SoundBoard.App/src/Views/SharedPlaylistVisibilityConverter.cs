/*
 * Binding converter that shows an element for any cloud playlist, owned or not, with at least one
 * share pending or accepted; other values collapse it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SoundBoard.App.Models;
using SoundBoard.Auth;

namespace SoundBoard.App.Views;

public sealed class SharedPlaylistVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Shares with any other status don't count.
        return value is CloudPlaylistSummary playlist && playlist.Shares.Any(share => share.Status is "pending" or "accepted")
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
