/*
 * Immutable record pairing an offset and round-trip time with boot, epoch and session identifiers;
 * RateSupported defaults to false.
 */
namespace SoundBoard.App.Services;

public sealed record EspClockEstimate(
    double OffsetMs,
    double RoundTripMs,
    string BootId,
    uint Epoch,
    string SessionId,
    bool RateSupported = false);
