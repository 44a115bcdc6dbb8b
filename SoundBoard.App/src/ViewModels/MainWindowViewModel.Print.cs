using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SoundBoard.App.Views;

namespace SoundBoard.App.ViewModels;

public partial class MainWindowViewModel
{
    public ICommand OpenPrintCommand => new RelayCommand(() => new PrintWindow(Playlists, SelectedPlaylist) { Owner = Application.Current.MainWindow }.ShowDialog());
}
