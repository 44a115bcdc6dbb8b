namespace SoundBoard.Auth;

/// <summary>
/// The signed licence grant's payload: the machine it is bound to and when it expires. Read by
/// <see cref="EntitlementGrantVerifier"/> with the exact property names.
/// </summary>
public class EntitlementDocument
{
    public string MachineId { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    /// <summary>The plan's limits by name (maxButtons, maxPlaylists, maxDmxButtons, ...); 0 or less is unlimited.</summary>
    public Dictionary<string, int> Limits { get; set; } = [];
}
