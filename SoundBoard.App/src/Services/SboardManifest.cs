namespace SoundBoard.App.Services;

/// <summary>The manifest.json of a .sboard archive.</summary>
public sealed class SboardManifest
{
    public string FormatVersion { get; set; } = "1";
    public DateTime CreatedAt { get; set; }
    public DateTime LastModifiedAt { get; set; }
    public int TimelineCount { get; set; }
    public int DmxProfileCount { get; set; }
}
