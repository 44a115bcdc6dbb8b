namespace SoundBoard.App.Models;

/// <summary>The program's settings, saved as JSON by the settings service. One instance is shared.</summary>
public class AppSettings
{
    /// <summary>The program's sign-in, sync and sharing server.</summary>
    public string AuthApiBaseUrl { get; set; } = "http://127.0.0.1:5080/";
    public string? AuthUserId { get; set; }
    public string? AuthUserEmail { get; set; }
    /// <summary>The plan (upgrade) page; empty while none is known.</summary>
    public string UpgradeUrl { get; set; } = "";
    /// <summary>The name this computer shows in cloud revisions; empty = the machine name.</summary>
    public string? WorkstationName { get; set; }
    /// <summary>"auto" follows the system; else en, it, es or pt-PT.</summary>
    public string Language { get; set; } = "auto";
    /// <summary>The rate buttons play at, one of PlaybackSpeed.Rates.</summary>
    public double PlaybackRate { get; set; } = 1;
    public bool? DmxButtonsUseUsb { get; set; }
    public bool? DmxButtonsUseWifi { get; set; }
    public string? DmxUsbDeviceId { get; set; }
    public string? DmxUsbDeviceName { get; set; }
    public List<Guid> EnabledDmxButtonIds { get; set; } = [];
    public Guid? FreeDmxButtonId { get; set; }
    /// <summary>Where ESP32 DMX boards are looked for; empty asks every network's broadcast address.</summary>
    public string EspDiscoveryAddress { get; set; } = "";
    /// <summary>The ESP32 DMX firmware catalogue; its files lie beside it under &lt;hardware&gt;/&lt;version&gt;/.</summary>
    public string EspFirmwareCatalogUrl { get; set; } = Services.EspFirmwareUpdates.CatalogUrl;
    public bool NowPlayingPanelOpen { get; set; } = true;
    public double WindowWidth { get; set; } = 1200;
    public double WindowHeight { get; set; } = 800;
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public bool LocalApiEnabled { get; set; }
    public string LocalApiIpAddress { get; set; } = "127.0.0.1";
    public string LocalApiPort { get; set; } = "47831";
}
