using System.Text.Json;
using SoundBoard.App.Helpers;
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

/// <summary>Keeps <see cref="AppSettings"/> as settings.json in the program's data folder.</summary>
public class SettingsService : ISettingsService
{
    /// <summary>%LOCALAPPDATA%\SoundBoard, where the program keeps its files.</summary>
    public static string DefaultDataFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoundBoard");

    public SettingsService(string? dataFolder = null) => SettingsFilePath = Path.Combine(dataFolder ?? DefaultDataFolder, "settings.json");

    public string SettingsFilePath { get; }

    /// <summary>Defaults when no file exists yet; a damaged file throws and is left as it is.</summary>
    public AppSettings Load() => File.Exists(SettingsFilePath)
        ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFilePath), JsonConfig.JsonOptions) ?? new AppSettings()
        : new AppSettings();

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)!);
        DmxTimelineStore.Save(SettingsFilePath, JsonSerializer.Serialize(settings, JsonConfig.JsonOptions));
    }
}
