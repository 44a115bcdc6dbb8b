using System.Windows.Input;

namespace SoundBoard.App.Helpers;

/// <summary>Cursors for panning a timeline: an open hand over pannable space, a moving hand while dragging.</summary>
public static class TimelineCursors
{
    public static Cursor Grab => Cursors.Hand;
    public static Cursor Grabbing => Cursors.ScrollAll;
}
