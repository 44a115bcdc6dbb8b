using System.Globalization;

using System.Resources;

namespace SoundBoard.App
{
    /// <summary>
    /// Turns neutral English error messages into localized text. Unknown messages come back
    /// unchanged.
    /// </summary>
    public static class DesktopErrors
    {
        /// <summary>
/// Defines the known authentication, session, and profile error literals that are safe to resolve from the desktop resource catalogue.
/// </summary>
private static readonly string[] KnownErrorKeys =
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
/// Lazily maps the supported neutral English values to their resource keys without trusting runtime culture state.
/// </summary>
private static readonly Lazy<Dictionary<string, string>> Keys =
new(() =>
{
// The base name must match the embedded AppStrings resources, or no message is ever recognized.
ResourceManager resources = new("SoundBoard.App.Resources.AppStrings", typeof(DesktopErrors).Assembly);
// Builds a reverse map from invariant text to key. KnownErrorKeys are appended last, so when two
// keys share the same text, Last() picks the known error key. Keys with no invariant value are
// dropped by the Where.
return resources
.GetResourceSet(CultureInfo.InvariantCulture, true, true)!
.Cast<System.Collections.DictionaryEntry>()
.Concat(KnownErrorKeys.Select(key => new System.Collections.DictionaryEntry(key,
resources.GetString(key, CultureInfo.InvariantCulture))))
.Where(entry => entry.Value is string)
.GroupBy(entry => (string)entry.Value!)
.ToDictionary(group => group.Key, group => (string)group.Last().Key, StringComparer.Ordinal);
});
/// <summary>
/// Supplies derived error text only when both the prefix and a recognized closing diagnostic make the parameter unambiguous.
/// </summary>
private static readonly (string Prefix, string Closing, string Key)[] Templates =
[
("Login failed (", ").", "UI_Login_failed_0_e42b4db9"),
("Login request failed: ", "", "UI_Login_request_failed_0_73d7209e"),
("Session refresh failed (", ").", "UI_Session_refresh_failed_0_7aa92dc3"),
("Session refresh failed: ", "", "UI_Session_refresh_failed_0_13556096"),
("Profile request failed (", ").", "UI_Profile_request_failed_0_3ec992c7"),
("Profile request failed: ", "", "UI_Profile_request_failed_0_063e3975")
];
    /// <summary>
    /// Null or empty gives "". An exact match is tried first, then the prefix templates.
    /// </summary>
    public static string Translate(string message)
        {
            if (string.IsNullOrEmpty(message))
                return "";
            if (Keys.Value.TryGetValue(message, out string key))
                return DesktopText.Get(key);
            // Templates are tried in array order and the first match wins. An empty closing
            // matches any ending, so the parameter runs to the end of the message.
            foreach ((string prefix, string closing, string template) in Templates)
            {
                if (message.StartsWith(prefix, StringComparison.Ordinal) && message.EndsWith(closing, StringComparison.Ordinal))
                {
                    // "Login failed (401)." gives parameter "401". "Session refresh failed:
                    // timeout" gives "timeout".
                    string parameter = message[prefix.Length..^closing.Length];
                    return DesktopText.Format(template, parameter);
                }
            }
            return message;
        }
    }
}
