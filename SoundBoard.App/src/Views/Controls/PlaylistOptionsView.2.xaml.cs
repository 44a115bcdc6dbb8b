/*
 * Shows a popup of options for the bound playlist and keeps it closed whenever editing is no
 * longer allowed. Setting Playlist moves a weak Sharing-change subscription from the old playlist
 * to the new one and closes the popup. A Sharing change that leaves the share inactive or without
 * edit rights closes it as well. The options button toggles the popup only when a playlist is set
 * and, if DataContext is the main view model, that model allows the edit. The close button and
 * Escape both close it and return focus to the options button.
 */
using SoundBoard.App.Models;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SoundBoard.App.Views.Controls;

public partial class PlaylistOptionsView : UserControl
{
    public static readonly DependencyProperty PlaylistProperty =
        DependencyProperty.Register(
            nameof(Playlist),
            typeof(Playlist),
            typeof(PlaylistOptionsView),
            new PropertyMetadata(null, (d, e) =>
                ((PlaylistOptionsView)d).OnPlaylistChanged((Playlist)e.OldValue, (Playlist)e.NewValue)));

    public Playlist? Playlist
    {
        get => (Playlist?)GetValue(PlaylistProperty);
        set => SetValue(PlaylistProperty, value);
    }

    public PlaylistOptionsView()
    {
        InitializeComponent();
        // Unloading closes the popup so it does not stay open without its control.
        Unloaded += (_, _) => CloseOptions();
    }

    private void OnPlaylistChanged(Playlist? previous, Playlist? current)
    {
        if (previous is not null)
        {
            PropertyChangedEventManager.RemoveHandler(
                previous,
                PermissionsChanged,
                nameof(Playlist.Sharing));
        }

        if (current is not null)
        {
            PropertyChangedEventManager.AddHandler(
                current,
                PermissionsChanged,
                nameof(Playlist.Sharing));
        }

        // Any change, including to null, closes the popup, so options opened for one playlist are
        // not left showing for another.
        CloseOptions();
    }

    private void PermissionsChanged(object? sender, PropertyChangedEventArgs e)
    {
        PlaylistSharingState? sharing = Playlist?.Sharing;
        // A null Sharing leaves the popup open; it closes only when a share exists and is inactive
        // or has lost edit rights.
        if (sharing is not null && (!sharing.IsActive || !sharing.CanEditPlaylist))
            CloseOptions();
    }

    private void Options_Click(object sender, RoutedEventArgs e)
    {
        // When DataContext is not the main view model, this check is skipped and the popup can
        // still toggle.
        if (DataContext is ViewModels.MainWindowViewModel viewModel &&
            !viewModel.AllowSharedPlaylistEdit(Playlist))
        {
            return;
        }

        if (Playlist is not null)
            OptionsPopup.IsOpen = !OptionsPopup.IsOpen;
    }

    private void Popup_Opened(object sender, EventArgs e) =>
        AutoAdvanceOption.Focus();

    private void ResetPlayed_Click(object sender, RoutedEventArgs e)
    {
        // Resetting history is ignored unless the playlist dims played buttons.
        if (Playlist?.DimPlayedButtons == true &&
            DataContext is ViewModels.MainWindowViewModel viewModel)
        {
            viewModel.ResetPlaylistHistory(Playlist);
        }
    }

    private void CloseOptions()
    {
        // The null check covers calls made before InitializeComponent has connected the named
        // popup.
        if (OptionsPopup is not null)
            OptionsPopup.IsOpen = false;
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
            // Marking the key handled keeps Escape from reaching other handlers once the popup has
            // closed.
            e.Handled = true;
        }
    }
}
