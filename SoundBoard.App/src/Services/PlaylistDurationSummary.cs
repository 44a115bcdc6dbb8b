using SoundBoard.App.Models;

namespace SoundBoard.App.Services;

/// <summary>Sum of the buttons' known audio durations for one playlist pass. Overlaps
/// (<see cref="MediaButton.OverlapNextButton"/>), crossfades and the playlist's own
/// loop bend it, hence the explicit "+ loops" hint instead of a bare total.</summary>
public sealed record PlaylistDurationSummary(
    double Seconds, int Contents, int Loops, int Unknown, bool PlaylistLoop)
{
    /// <summary>
    /// Clamped so the hour and minute arithmetic on very large or infinite Seconds cannot overflow
    /// the cast.
    /// </summary>
    private long WholeSeconds => (long)Math.Min(Math.Floor(Seconds), long.MaxValue / 2);

    /// <summary>
    /// Under an hour shows minutes only, and any positive time below one minute shows "&lt;1 min"
    /// instead of "0 min". "*" marks unknown durations, and the loop hint is added when any item or
    /// the playlist loops. For example, 3725 seconds shows as 1 h 2 min.
    /// </summary>
    public string Display => DesktopText.Concat(
        DesktopText.Concat(
            WholeSeconds >= 3600
                ? DesktopText.Format("UI_0_h_1_min_379c310d", WholeSeconds / 3600, WholeSeconds / 60 % 60)
                : Seconds > 0 && WholeSeconds < 60
                    ? "<1 min"
                    : DesktopText.Format("UI_0_min_96d15cf8", WholeSeconds / 60),
            Unknown > 0 ? " *" : ""),
        Loops > 0 || PlaylistLoop ? DesktopText.Get("UI_loop_0f1259ff") : "");

    /// <summary>
    /// Full h:mm:ss breakdown, followed by each caveat that applies.
    /// </summary>
    public string Tooltip => DesktopText.Concat(
        DesktopText.Concat(
            DesktopText.Concat(
                DesktopText.Concat(
                    DesktopText.Format("UI_Content_duration_0_00_1_2b21df47", WholeSeconds / 3600, WholeSeconds / 60 % 60, WholeSeconds % 60, Contents),
                    Unknown > 0 ? DesktopText.Format("UI_Partial_total_0_duration_s_eb6750a8", Unknown) : ""),
                Loops > 0 ? DesktopText.Format("UI_0_looping_content_s_counted_218c8822", Loops) : ""),
            PlaylistLoop ? DesktopText.Get("UI_Playlist_loop_enabled_one_pass_2e99c637") : ""),
        DesktopText.Get("UI_Sum_before_overlap_crossfades_and_ac0437b3"));
}
