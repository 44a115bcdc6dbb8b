namespace SoundBoard.App.Services;

/// <summary>Immutable identity and timing for a command to attach to one DMX execution.</summary>
public sealed record DmxSyncRequest(Guid ExecutionId, long? Sequence, double? PositionMs, bool? IsPlaying, bool ForceSeek = false)
{
    /// <summary>
    /// A null Sequence compares false, so it fails validation; PositionMs is capped so it converts
    /// to a TimeSpan without overflow.
    /// </summary>
    public bool IsValid => ExecutionId != Guid.Empty && Sequence >= 0 && PositionMs is { } position
        && double.IsFinite(position) && position >= 0 && position <= TimeSpan.MaxValue.TotalMilliseconds && IsPlaying.HasValue;
}
