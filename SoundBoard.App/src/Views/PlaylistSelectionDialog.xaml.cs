/*
 * Lets the user pick playlists for a backup. Each playlist is wrapped in an observable item that
 * starts selected, and the window is its own DataContext. Backup gathers the selected playlists
 * into SelectedPlaylists and closes with DialogResult true, but if none are selected it warns and
 * stays open. Cancel closes with false.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views;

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
        // SetProperty raises change notification, so bound checkboxes update when Select all or
        // Clear run.
        set => SetProperty(ref _isSelected, value);
    }
}

public partial class PlaylistSelectionDialog : Window
{
    public ObservableCollection<PlaylistSelectionItem> Items { get; }
    /// <summary>
    /// This is filled by Backup_Click and is meaningful only after a true DialogResult.
    /// </summary>
    public List<Playlist> SelectedPlaylists { get; private set; } = [];

    public PlaylistSelectionDialog(IEnumerable<Playlist> playlists)
    {
        InitializeComponent();
        Items = new(playlists.Select(playlist => new PlaylistSelectionItem(playlist, true)));
        DataContext = this;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in Items) item.IsSelected = true;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in Items) item.IsSelected = false;
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        SelectedPlaylists = Items.Where(item => item.IsSelected).Select(item => item.Playlist).ToList();
        if (SelectedPlaylists.Count == 0)
        {
            DialogService.Warning(DesktopText.Get("UI_Select_at_least_one_playlist_f3b98dc6"), DesktopText.Get("UI_Backup_playlists_f17b4d9c"));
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
        // DragMove requires the left button to be down, hence the state check.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
