/*
 * Holds the metadata of one saved cloud revision and turns it into display text: a heading, a
 * local date and localised item counts.
 */
namespace SoundBoard.App.Services;

public sealed record CloudRevision(
    string Id,
    long Revision,
    bool IsCurrent,
    DateTime CreatedAtUtc,
    string DeviceName,
    int PlaylistCount,
    int ButtonCount,
    int TimelineCount,
    int ProfileCount)
{
    /// <summary>
    /// When the revision is not current, the heading still ends with a trailing space after the
    /// number.
    /// </summary>
    public string Heading => Revision + " " + (IsCurrent ? DesktopText.Get("History_Current") : "");
    public string Date => CreatedAtUtc.ToLocalTime().ToString("g");
    public string Contents => DesktopText.Format("History_Counts", PlaylistCount, ButtonCount, TimelineCount, ProfileCount);
}
