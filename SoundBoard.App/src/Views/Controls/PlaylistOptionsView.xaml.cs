/*
 * Shows a popup of options for the bound playlist and keeps it in step with that playlist's
 * sharing state. Setting Playlist moves a Sharing-change subscription from the old playlist to the
 * new one and closes the popup. The popup also closes on unload, on Escape or the close button,
 * and when sharing becomes inactive or loses edit rights. Opening is gated by the main window view
 * model's shared-edit check, and each close asks that view model to save playlist options.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using SoundBoard.App.Models;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views.Controls;

public partial class PlaylistOptionsView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The change callback gets both old and new values so the subscription can be moved from one
    /// playlist to the other.
    /// </summary>
    public static readonly DependencyProperty PlaylistProperty = DependencyProperty.Register(
        nameof(Playlist), typeof(Playlist), typeof(PlaylistOptionsView), new PropertyMetadata(null,
            (d, e) => ((PlaylistOptionsView)d).OnPlaylistChanged((Playlist?)e.OldValue, (Playlist?)e.NewValue)));

    public Playlist? Playlist
    {
        get => (Playlist?)GetValue(PlaylistProperty);
        set => SetValue(PlaylistProperty, value);
    }

    public PlaylistOptionsView()
    {
        InitializeComponent();
        Unloaded += (_, _) => CloseOptions();
    }

    private void OnPlaylistChanged(Playlist? previous, Playlist? current)
    {
        if (previous is not null)
        {
            // The weak event manager filters on the Sharing property name, so other playlist
            // property changes never reach PermissionsChanged.
            PropertyChangedEventManager.RemoveHandler(previous, PermissionsChanged, nameof(Playlist.Sharing));
        }

        if (current is not null)
        {
            PropertyChangedEventManager.AddHandler(current, PermissionsChanged, nameof(Playlist.Sharing));
        }

        CloseOptions();
    }

    private void PermissionsChanged(object? sender, PropertyChangedEventArgs e)
    {
        var sharing = Playlist?.Sharing;
        // A null Sharing leaves the popup open; only an inactive share or lost edit rights close
        // it.
        if (sharing is not null && (!sharing.IsActive || !sharing.CanEditPlaylist))
        {
            CloseOptions();
        }
    }

    private void Options_Click(object sender, RoutedEventArgs e)
    {
        // When DataContext is not the main view model, the permission check is skipped and the
        // toggle still runs.
        if (DataContext is MainWindowViewModel viewModel && !viewModel.AllowSharedPlaylistEdit(Playlist))
        {
            return;
        }

        if (Playlist is not null)
        {
            // Toggling means a second click closes the popup, which raises Popup_Closed and saves.
            OptionsPopup.IsOpen = !OptionsPopup.IsOpen;
        }
    }

    private void Popup_Opened(object? sender, EventArgs e)
    {
        AutoAdvanceOption.Focus();
    }

    private void Popup_Closed(object? sender, EventArgs e)
    {
        // The options are plain playlist settings, saved with the playlists once the popup closes.
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SavePlaylistOptions();
        }
    }

    private void BrowseIdle_Click(object sender, RoutedEventArgs e) => SetIdle(false);

    private void ClearIdle_Click(object sender, RoutedEventArgs e) => SetIdle(true);

    private void ShowIdle_Click(object sender, RoutedEventArgs e)
    {
        if (Playlist is { } playlist && DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ShowPlaylistIdleImage(playlist);
        }
    }

    private void SetIdle(bool clear)
    {
        if (Playlist is { } playlist && DataContext is MainWindowViewModel viewModel)
        {
            // Closing first makes Popup_Closed save the options before the idle image is
            // configured.
            CloseOptions();
            viewModel.ConfigurePlaylistIdleImage(playlist, clear);
        }
    }

    private void ResetPlayed_Click(object sender, RoutedEventArgs e)
    {
        // Reset is forwarded only when the playlist dims played buttons; otherwise the click does
        // nothing.
        if (Playlist is { DimPlayedButtons: true } && DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ResetPlaylistHistory(Playlist);
        }
    }

    private void CloseOptions()
    {
        // Guards against the popup field not yet being assigned when a close is requested.
        if (OptionsPopup is not null)
        {
            OptionsPopup.IsOpen = false;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseOptions();
        OptionsButton.Focus();
    }

    private void Popup_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseOptions();
            OptionsButton.Focus();
            // Marking the key handled stops Escape from reaching handlers further up.
            e.Handled = true;
        }
    }
}
