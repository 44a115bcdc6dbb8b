using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Services;

/// <summary>Plays one segment's keyframes, with its reference audio, while the keyframe editor previews it.</summary>
public interface IDmxKeyframePlayback
{
    Task PlayAsync(DmxTimelineSegment segment, double position, CancellationToken token);
    void Update(double position, bool playing, bool seek = false);
    Task StopAsync();
}
