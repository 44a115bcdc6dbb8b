using System.Windows;
using CommunityToolkit.Mvvm.Input;
using SoundBoard.App.Services;
using SoundBoard.App.Views;

namespace SoundBoard.App.ViewModels;

/// <summary>The ESP32 DMX board entry points: the live list of boards on the network.</summary>
public partial class MainWindowViewModel
{
    /// <summary>The list shown is the one the buttons' Wi-Fi playback reads; opening the window asks for it.</summary>
    public IRelayCommand OpenEspNetworkCommand => field ??= new RelayCommand(() =>
    {
        EspNetworkMonitor.Shared.SetEnabled(true);
        new EspNetworkWindow { Owner = Application.Current.MainWindow }.Show();
    });

    /// <summary>Start-up work: where boards and firmware are looked for, and the network list kept while buttons drive boards over Wi-Fi.</summary>
    private void InitializeEsp()
    {
        EspDmxDeviceService.DiscoveryAddress = AppSettings.EspDiscoveryAddress;
        EspFirmwareUpdates.Catalog = AppSettings.EspFirmwareCatalogUrl;
        EspNetworkMonitor.Shared.SetEnabled(DmxButtonOutput.UsesWifi(AppSettings, DmxLibraryRoot));
    }
}
