/*
 * Code-behind for the settings window. It fills the language and playback speed choices, then
 * forwards each action to the MainWindowViewModel in DataContext and does nothing when DataContext
 * is anything else.
 */
using System.Windows;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views;

public partial class MoreSettingsWindow : Window
{
    public MoreSettingsWindow()
    {
        InitializeComponent();
        // Whichever entry is chosen reaches AppSettings.Language, which Language_Changed then
        // applies.
        LanguageInput.ItemsSource = new[] { "auto", "en", "it", "es", "pt-PT" };
        PlaybackRateInput.ItemsSource = PlaybackSpeed.Rates;
    }

    private void Language_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The binding has already stored the choice in the settings, which are saved on exit.
        if (DataContext is MainWindowViewModel vm)
        {
            // Applies the new language at once, without a restart.
            DesktopLocalization.Instance.ApplyLanguage(vm.AppSettings.Language);
        }
    }

    public void SelectPlaybackSpeed()
    {
        // Switches SettingsNavigation to its fourth entry.
        SettingsNavigation.SelectedIndex = 3;
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            await vm.ApplyLocalApiAsync();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void ApplyWorkstation_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        var button = (System.Windows.Controls.Button)sender;
        // The button stays disabled while the save runs so repeated clicks can't start a second
        // save. The finally block re-enables it even if the save throws.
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

    private void ChooseDmx_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            vm.ChooseFreeDmxButton();
        }
    }
}
