/*
 * A singleton that holds the chosen UI culture and looks up resource strings in it. It raises
 * change notifications so that WPF bindings to its indexer or to Language re-evaluate when the
 * language switches.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Windows.Data;

namespace SoundBoard.App.Services;

public sealed class DesktopLocalization : INotifyPropertyChanged
{
    static readonly ResourceManager Resources = new(
        "SoundBoard.App.Resources.AppStrings",
        typeof(DesktopLocalization).Assembly);

    public static DesktopLocalization Instance { get; } = new();
    /// <summary>
    /// Captured once at construction, so "auto" follows the UI culture the process started with.
    /// </summary>
    readonly CultureInfo _systemCulture = CultureInfo.CurrentUICulture;
    CultureInfo _culture = CultureInfo.GetCultureInfo("en");

    DesktopLocalization()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string Language => _culture.Name;
    /// <summary>
    /// A key with no resource in the current culture shows as the key itself.
    /// </summary>
    public string this[string key] => Resources.GetString(key, _culture) ?? key;

    /// <summary>
    /// Input is trimmed and matched case-insensitively. For example, " PT-pt" becomes "pt-PT". Null
    /// and any unsupported value become "auto".
    /// </summary>
    public static string NormalizePreference(string? language) => language?.Trim().ToLowerInvariant() switch
    {
        "en" or "it" or "es" or "pt-pt" => language.Trim().ToLowerInvariant() is "pt-pt" ? "pt-PT" : language.Trim().ToLowerInvariant(),
        _ => "auto"
    };

    public void ApplyLanguage(string? preference)
    {
        var normalized = NormalizePreference(preference);
        if (normalized is "auto")
        {
            normalized = _systemCulture.TwoLetterISOLanguageName switch
            {
                "it" => "it",
                "es" => "es",
                "pt" => "pt-PT",
                _ => "en"
            };
        }
        // Nothing is raised when the culture is unchanged.
        if (_culture.Name == normalized) return;
        _culture = CultureInfo.GetCultureInfo(normalized);
        // Binding.IndexerName makes every binding to this[key] refresh.
        PropertyChanged?.Invoke(this, new(Binding.IndexerName));
        PropertyChanged?.Invoke(this, new(nameof(Language)));
    }
}
