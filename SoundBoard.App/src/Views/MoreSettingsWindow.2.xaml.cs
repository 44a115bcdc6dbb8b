/*
 * Buttons in this extra settings window call MainWindowViewModel methods found through DataContext
 * and do nothing when it is another type; Close only closes the window.
 */
using System.Windows;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views;

public partial class MoreSettingsWindow : Window
{
    public MoreSettingsWindow()
    {
        InitializeComponent();
    }

    async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
            await vm.ApplyLocalApiAsync();
    }

    void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The button stays disabled while the workstation name is saved and is re-enabled in finally
    /// even if the save throws, so it cannot be pressed again mid-save.
    /// </summary>
    async void ApplyWorkstation_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        var button = (System.Windows.Controls.Button)sender;
        button.IsEnabled = false;
        try
        {
            await vm.SaveCloudWorkstationNameAsync(WorkstationNameInput.Text);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    void ChooseDmx_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
            vm.ChooseFreeDmxButton();
    }
}
