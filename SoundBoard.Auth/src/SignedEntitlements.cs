/*
 * Base64url payload and signature pair that EntitlementGrantVerifier checks.
 */
namespace SoundBoard.Auth;

public class SignedEntitlements
{
    public string Payload { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}
