/*
 * Holds the single active UI language and looks up resource strings in it. A preference is
 * normalized, and "auto" resolves from the system culture. Changing the language raises change
 * notifications that re-evaluate indexer bindings and the Language-driven bindings DesktopText
 * builds.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace SoundBoard.App
{
    /// <summary>Supplies desktop localized resources and exact original strings used for live updates.</summary>
    public sealed class DesktopLocalization : INotifyPropertyChanged
    {
        /// <summary>
        /// Centralizes generated resource access for desktop user interface text.
        /// </summary>
        private static readonly ResourceManager Resources = new("SoundBoard.App.Resources.AppStrings", typeof(DesktopLocalization).Assembly);
        public static DesktopLocalization Instance { get; } = new();
        /// <summary>
        /// Captured once, when the singleton is created, so "auto" always resolves against the
        /// culture in effect at that moment.
        /// </summary>
        private readonly CultureInfo _systemCulture = CultureInfo.CurrentUICulture;
        /// <summary>
        /// Until ApplyLanguage runs, lookups use English.
        /// </summary>
        private CultureInfo _culture = CultureInfo.GetCultureInfo("en");

        private DesktopLocalization()
        {
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        public string Language => _culture.Name;
        /// <summary>
        /// A missing resource falls back to the key itself, so the UI shows the key rather than
        /// null.
        /// </summary>
        public string this[string key] => Resources.GetString(key, _culture) ?? key;
        /// <summary>
        /// Input is trimmed and lower-cased, so " PT-pt " becomes "pt-PT"; null or any unlisted
        /// value becomes "auto".
        /// </summary>
        public static string NormalizePreference(string? language) => language?.Trim().ToLowerInvariant() switch
        {
            "en" => "en",
            "it" => "it",
            "es" => "es",
            "pt-pt" => "pt-PT",
            _ => "auto"
        };
        public void ApplyLanguage(string? preference)
        {
            string normalized = NormalizePreference(preference);
            if (normalized == "auto")
                normalized = _systemCulture.TwoLetterISOLanguageName switch
                {
                    "it" => "it",
                    "es" => "es",
                    "pt" => "pt-PT",
                    _ => "en"
                };
            // When the language is unchanged, no notifications are raised.
            if (_culture.Name == normalized)
                return;
            _culture = CultureInfo.GetCultureInfo(normalized);
            // "Item[]" tells WPF that every indexer value changed, so all bindings to this[key]
            // refresh.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        }
    }
}
