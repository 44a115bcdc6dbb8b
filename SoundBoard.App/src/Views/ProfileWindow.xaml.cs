/*
 * Shows the main window's view model in its own window through DataContext, with a button that
 * closes it.
 */
using System.Windows;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views;

public partial class ProfileWindow : Window
{
    public ProfileWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
