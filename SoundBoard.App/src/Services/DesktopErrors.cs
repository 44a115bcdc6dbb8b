/*
 * Maps English error messages from the sign-in, session-refresh and profile calls back to their
 * localisation keys, so that they can be shown in the current language. Exact messages are found
 * through a lazily built reverse dictionary from invariant resource text to key. Messages that
 * embed a variable detail are matched against a prefix and suffix table instead. Text that matches
 * neither is passed through unchanged.
 */
using System.Collections;
using System.Globalization;
using System.Resources;

namespace SoundBoard.App.Services;

/// <summary>Translates known error messages into localised text.</summary>
public static class DesktopErrors
{
    /// <summary>
    /// These keys are looked up on their own and appended after the resource set, so they are in
    /// the dictionary even if the set does not enumerate them.
    /// </summary>
    static readonly string[] KnownErrorKeys =
    [
        "UI_Email_is_required_288e8d80",
        "UI_Password_is_required_4a6bfc94",
        "UI_Login_response_did_not_contain_96f775c5",
        "UI_Login_cancelled_b32bf906",
        "UI_Google_sign_in_expired_or_94a08351",
        "UI_Google_sign_in_failed_Please_0d0ac08d",
        "UI_Invalid_sign_in_response_7e9a0347",
        "UI_The_API_did_not_return_a055e244",
        "UI_Refresh_token_is_required_c5e69bb5",
        "UI_Machine_ID_is_required_41188827",
        "UI_Refresh_response_did_not_contain_088945cc",
        "UI_Session_refresh_cancelled_1bc1753f",
        "UI_Access_token_is_required_8baabebd",
        "UI_Profile_response_did_not_contain_85a15f1d",
        "UI_Profile_request_cancelled_d5697bda"
    ];

    /// <summary>
    /// Built on first use. The invariant resource set (created and searched through parents if
    /// needed) plus the known keys are filtered to string values and grouped by text. Each text
    /// maps to the key of the last entry in its group, so a known error key wins over a resource
    /// entry with identical text.
    /// </summary>
    static readonly Lazy<Dictionary<string, string>> Keys = new(() =>
    {
        var resources = new ResourceManager("SoundBoard.App.Resources.AppStrings", typeof(DesktopErrors).Assembly);
        return resources.GetResourceSet(CultureInfo.InvariantCulture, true, true)!.Cast<DictionaryEntry>()
            .Concat(KnownErrorKeys.Select(key => new DictionaryEntry(key, resources.GetString(key, CultureInfo.InvariantCulture))))
            .Where(e => e.Value is string)
            .GroupBy(e => (string)e.Value!)
            .ToDictionary(g => g.Key, g => (string)g.Last().Key);
    });

    /// <summary>
    /// Checked in order, and the first pair whose prefix and suffix both match wins. Example:
    /// "Login failed (401)." matches the first entry and is formatted with "401".
    /// </summary>
    static readonly (string Prefix, string Suffix, string Key)[] Templates =
    [
        ("Login failed (", ").", "UI_Login_failed_0_e42b4db9"),
        ("Login request failed: ", "", "UI_Login_request_failed_0_73d7209e"),
        ("Session refresh failed (", ").", "UI_Session_refresh_failed_0_7aa92dc3"),
        ("Session refresh failed: ", "", "UI_Session_refresh_failed_0_13556096"),
        ("Profile request failed (", ").", "UI_Profile_request_failed_0_3ec992c7"),
        ("Profile request failed: ", "", "UI_Profile_request_failed_0_063e3975")
    ];

    public static string Translate(string message)
    {
        // Null and empty messages both become an empty string.
        if (string.IsNullOrEmpty(message)) return "";
        if (Keys.Value.TryGetValue(message, out var key)) return DesktopText.Get(key);
        foreach (var (prefix, suffix, templateKey) in Templates)
        {
            if (message.StartsWith(prefix, StringComparison.Ordinal) && message.EndsWith(suffix, StringComparison.Ordinal))
                return DesktopText.Format(templateKey, message.Substring(prefix.Length, message.Length - prefix.Length - suffix.Length));
        }
        return message;
    }
}
