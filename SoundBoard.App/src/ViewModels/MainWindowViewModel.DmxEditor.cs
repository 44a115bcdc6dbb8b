using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SoundBoard.App.Views;

namespace SoundBoard.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>Opens the DMX timeline editor on a new timeline.</summary>
    public ICommand OpenDmxEditorCommand => new RelayCommand(() => new DmxEditorWindow().Show());
}
