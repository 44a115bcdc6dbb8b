namespace SoundBoard.App.Services;

/// <summary>
/// Body of a local API playback command, e.g. {"executionId":"…","fadeInMs":500,"fadeOutMs":1500}.
/// Fades are in milliseconds; negative fades are invalid.
/// </summary>
public sealed class PlaybackRequest
{
    public Guid? ExecutionId { get; set; }
    public int? FadeInMs { get; set; }
    public int? FadeOutMs { get; set; }

    public bool IsValid => FadeInMs is null or >= 0 && FadeOutMs is null or >= 0 && ExecutionId != Guid.Empty;
}
