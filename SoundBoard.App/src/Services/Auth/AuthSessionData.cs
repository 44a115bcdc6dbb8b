using SoundBoard.Auth;

namespace SoundBoard.App.Services.Auth;

/// <summary>The signed-in session kept between runs: what the sign-in server returned.</summary>
public sealed class AuthSessionData
{
    public string AccessToken { get; set; } = string.Empty;
    public string? RefreshToken { get; set; }
    public AuthUser? User { get; set; }
    public List<string> Entitlements { get; set; } = [];
    public SignedEntitlements? SignedEntitlements { get; set; }
}
