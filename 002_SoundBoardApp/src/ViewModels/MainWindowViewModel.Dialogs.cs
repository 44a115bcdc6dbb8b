using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Interfaces;
using SoundBoard.App.Views;

namespace SoundBoard.App.ViewModels;

public partial class MainWindowViewModel
{
    public ICommand CropCoverImageCommand => new RelayCommand<MediaButton>(CropCoverImage);
    public ICommand EditOverlayTextCommand => new RelayCommand<MediaButton>(EditOverlayText);
    public ICommand MoveSelectedButtonCommand => new RelayCommand<Playlist>(MoveSelectedButton);

    /// <summary>Every tag the buttons use, for the tag filter's suggestions.</summary>
    public IReadOnlyList<string> TagCatalog => ButtonTags.Catalog(Playlists);

    public void SavePlaylistOptions() => TriggerPlaylistsAutoSave();

    /// <summary>Played marks outlast a restart only in playlists set to keep them on disk.</summary>
    private void ForgetUnsavedPlayedButtons()
    {
        foreach (var button in Playlists.Where(playlist => !playlist.SavePlayedButtonsOnDisk).SelectMany(playlist => playlist.Buttons))
            button.HasBeenPlayed = false;
    }

    public void ResetPlaylistHistory(Playlist playlist)
    {
        foreach (var button in playlist.Buttons) button.HasBeenPlayed = false;
        TriggerPlaylistsAutoSave();
    }

    public void ConfigurePlaylistIdleImage(Playlist playlist, bool clear)
    {
        if (clear) playlist.IdleImagePath = null;
        else
        {
            var dialog = new OpenFileDialog { Filter = ImageFilter() };
            if (dialog.ShowDialog() != true) return;
            playlist.IdleImagePath = _mediaLibraryService.AddFile(dialog.FileName);
        }
        App.Services.GetRequiredService<IVideoService>().SetPersistentImage(GetCurrentIdleImagePath() ?? "");
        TriggerPlaylistsAutoSave();
    }

    public void ShowPlaylistIdleImage(Playlist playlist)
    {
        if (playlist.IdleImagePath is { } path && File.Exists(path)) App.Services.GetRequiredService<IVideoService>().ShowImageVisual(path);
    }

    private static string ImageFilter() => $"{DesktopText.Get("Dialog_ImageFiles")}|{string.Join(";", ImageExtensions.Select(extension => "*" + extension))}";

    private void CropCoverImage(MediaButton? button)
    {
        if (button == null || !AllowSelectedButtonEdits([button])) return;
        var source = new OpenFileDialog { Filter = ImageFilter() };
        if (source.ShowDialog() != true) return;
        var crop = new ImageCropDialog(source.FileName, _mediaLibraryService.GetImageFolder()) { Owner = Application.Current.MainWindow };
        if (crop.ShowDialog() != true || crop.CroppedImagePath == null) return;
        button.CoverImagePath = crop.CroppedImagePath;
        TriggerPlaylistsAutoSave();
    }

    private void EditOverlayText(MediaButton? button)
    {
        if (button == null || !AllowSelectedButtonEdits([button])) return;
        var dialog = new OverlayTextDialog(button.OverlayText ?? "") { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;
        button.OverlayText = dialog.Text;
        TriggerPlaylistsAutoSave();
    }

    private void MoveSelectedButton(Playlist? target)
    {
        if (SelectedButton is not { } button || target == null || !AllowSharedButtonMove([button], target)) return;
        var source = Playlists.First(p => p.Buttons.Contains(button));
        if (ReferenceEquals(source, target)) return;
        source.Buttons.Remove(button);
        source.ButtonIds.Remove(button.Id);
        target.Buttons.Add(button);
        target.ButtonIds.Add(button.Id);
        ApplyFilter();
        MarkChanged();
        TriggerPlaylistsAutoSave();
    }
}
