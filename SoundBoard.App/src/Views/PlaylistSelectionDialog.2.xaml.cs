/*
 * Modal dialog that lists playlists with all ticked at first and lets the user tick all or clear
 * all. Backup returns the ticked ones in SelectedPlaylists with DialogResult true, and Cancel
 * returns false. Backup with nothing ticked shows a warning and keeps the dialog open. Each row
 * wraps a playlist in PlaylistSelectionItem, whose IsSelected raises change notifications so bound
 * checkboxes follow the tick all and clear actions.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

public partial class PlaylistSelectionDialog : Window
{
    public ObservableCollection<PlaylistSelectionItem> Items { get; }

    /// <summary>
    /// Stays empty until Backup runs and keeps the playlists in list order.
    /// </summary>
    public List<Playlist> SelectedPlaylists { get; private set; } = [];

    public PlaylistSelectionDialog(IEnumerable<Playlist> playlists)
    {
        InitializeComponent();
        Items = new ObservableCollection<PlaylistSelectionItem>(playlists.Select(playlist => new PlaylistSelectionItem(playlist, true)));
        DataContext = this;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in Items)
        {
            item.IsSelected = true;
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in Items)
        {
            item.IsSelected = false;
        }
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        // The list is assigned before the check, so an empty list stays here when the warning
        // shows.
        SelectedPlaylists = Items.Where(item => item.IsSelected).Select(item => item.Playlist).ToList();
        if (SelectedPlaylists.Count == 0)
        {
            DialogService.Warning(DesktopText.Get("UI_Select_at_least_one_playlist_f3b98dc6"), DesktopText.Get("UI_Backup_playlists_f17b4d9c"), null);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so the header drags only while pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}

public class PlaylistSelectionItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private bool _isSelected;

    public PlaylistSelectionItem(Playlist playlist, bool isSelected)
    {
        Playlist = playlist;
        _isSelected = isSelected;
    }

    public Playlist Playlist { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
