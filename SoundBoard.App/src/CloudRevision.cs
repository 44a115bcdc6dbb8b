/*
 * Holds one cloud revision's metadata and turns it into localized display text: a heading, a local
 * short date-time and a summary of its counts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace SoundBoard.App
{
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
        /// When IsCurrent is false the heading keeps a trailing space after the number, so revision
        /// 7 renders as "7 ".
        /// </summary>
        public string Heading => $"{Revision} {(IsCurrent ? DesktopText.Get("History_Current") : "")}";
        public string Date => CreatedAtUtc.ToLocalTime().ToString("g");
        public string Contents => DesktopText.Format("History_Counts", PlaylistCount, ButtonCount, TimelineCount, ProfileCount);
    }
}
