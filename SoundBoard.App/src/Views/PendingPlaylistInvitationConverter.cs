/*
 * Binding converter that shows an element only for a cloud playlist the user doesn't own with at
 * least one pending share; anything else, including null, collapses it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SoundBoard.App.Models;
using SoundBoard.Auth;

namespace SoundBoard.App.Views;

public sealed class PendingPlaylistInvitationConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is CloudPlaylistSummary playlist && !playlist.IsOwner && playlist.Shares.Any(share => share.Status == "pending")
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // One-way only, so the target never writes back.
        return Binding.DoNothing;
    }
}
