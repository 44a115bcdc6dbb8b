/*
 * Loads and saves application settings and exposes the settings file path.
 */
using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

public interface ISettingsService
{
    AppSettings Load();
    void Save(AppSettings settings);
    string SettingsFilePath { get; }
}
