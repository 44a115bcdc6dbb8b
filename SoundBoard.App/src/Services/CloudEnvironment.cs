/*
 * Constants for the cloud API base address and the local session file name.
 */
namespace SoundBoard.App.Services;

public static class CloudEnvironment
{
    public const string ApiBaseUrl = "https://api.cloud-service.example";
    public const string SessionFileName = "auth-session.bin";
}
