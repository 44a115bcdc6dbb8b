/*
 * Holds the base URL that AuthApiClient requires and normalizes.
 */
namespace SoundBoard.Auth;

public class AuthClientOptions
{
    public string ApiBaseUrl { get; set; } = "https://api.auth-service.example";
}
