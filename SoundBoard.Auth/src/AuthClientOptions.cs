/*
 * Holds the API base address; AuthApiClient rejects blank values.
 */
namespace SoundBoard.Auth;

public class AuthClientOptions
{
    public string ApiBaseUrl { get; set; } = "https://api.auth-service.example";
}
