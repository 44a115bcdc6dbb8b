/*
 * Keeps the signed-in session as indented JSON in a data folder, by default the settings
 * service's, along with a machine id for that folder. Load returns null when the file is absent or
 * is not valid JSON. Save creates the folder before writing. MachineId is read or generated on
 * first access and then cached for the instance.
 */
using System.Text.Json;
using SoundBoard.App.Helpers;

namespace SoundBoard.App.Services.Auth;

/// <summary>
/// Keeps the session as JSON in the program's data folder. The machine id is generated once and
/// stored beside it, so it stays the same across runs.
/// </summary>
public sealed class AuthSessionStore : IAuthSessionStore
{
    private readonly string _folder;
    private string? _machineId;

    public AuthSessionStore(string? dataFolder = null)
        => _folder = dataFolder ?? SettingsService.DefaultDataFolder;

    private string SessionPath => Path.Combine(_folder, CloudEnvironment.SessionFileName);

    /// <summary>
    /// Later reads reuse the cached value and never touch the disk.
    /// </summary>
    public string MachineId => _machineId ??= ReadOrCreateMachineId();

    public AuthSessionData? Load()
    {
        if (!File.Exists(SessionPath)) return null;
        try { return JsonSerializer.Deserialize<AuthSessionData>(File.ReadAllText(SessionPath), JsonConfig.JsonOptions); }
        catch (JsonException) { return null; }
    }

    public void Save(AuthSessionData session)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(SessionPath, JsonSerializer.Serialize(session, JsonConfig.JsonOptions));
    }

    /// <summary>
    /// Deleting a session file that does not exist does not throw.
    /// </summary>
    public void Clear() => File.Delete(SessionPath);

    private string ReadOrCreateMachineId()
    {
        var path = Path.Combine(_folder, "machine-id");
        // A stored id is kept only if it parses as 32 hex digits without hyphens (format "N").
        // Anything else is overwritten with a new id.
        if (File.Exists(path) && Guid.TryParseExact(File.ReadAllText(path).Trim(), "N", out var stored)) return stored.ToString("N");
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(_folder);
        File.WriteAllText(path, id);
        return id;
    }
}
