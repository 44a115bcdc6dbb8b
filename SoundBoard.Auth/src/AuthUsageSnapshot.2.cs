/*
 * Usage counts reported to the server on refresh and profile requests.
 */
namespace SoundBoard.Auth;

public sealed class AuthUsageSnapshot
{
    public int MediaButtons { get; init; }
    public int Playlists { get; init; }
}
