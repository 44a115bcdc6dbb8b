/*
 * Usage counts reported to the API on refresh and profile calls.
 */
namespace SoundBoard.Auth;

public sealed class AuthUsageSnapshot
{
    public int MediaButtons { get; init; }
    public int? DmxButtons { get; init; }
    public int Playlists { get; init; }
}
