/*
 * Holds one playback sync message for a DMX execution, with nullable fields so an incomplete
 * request can be checked.
 */
using System;

namespace SoundBoard.App.Services;

public sealed record DmxSyncRequest(
    Guid ExecutionId,
    long? Sequence,
    double? PositionMs,
    bool? IsPlaying,
    bool ForceSeek = false)
{
    /// <summary>
    /// ForceSeek is not checked; a zero sequence and zero position pass.
    /// </summary>
    public bool IsValid =>
        ExecutionId != Guid.Empty &&
        Sequence.HasValue &&
        Sequence.Value >= 0 &&
        PositionMs.HasValue &&
        double.IsFinite(PositionMs.Value) &&
        PositionMs.Value >= 0 &&
        PositionMs.Value <= TimeSpan.MaxValue.TotalMilliseconds &&
        IsPlaying.HasValue;
}
