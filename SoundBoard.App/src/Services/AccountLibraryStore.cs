using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SoundBoard.App.Services;

/// <summary>
/// Per-account library files: the account scope (64 hex digits of server + user) names them, and
/// account-libraries/active.json points at the account the library root currently belongs to.
/// </summary>
public static class AccountLibraryStore
{
    public static string Scope(string? server, string? userId) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        new Uri(server ?? CloudEnvironment.ApiBaseUrl).AbsoluteUri.TrimEnd('/') + "\n" + userId)));

    public static void Activate(string root, string server, string userId)
    {
        Directory.CreateDirectory(Path.Combine(root, "account-libraries"));
        DmxTimelineStore.Save(Path.Combine(root, "account-libraries", "active.json"), JsonSerializer.Serialize(new { Scope = Scope(server, userId) }));
    }
}
