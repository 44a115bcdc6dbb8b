/*
 * Tests the DMX timeline editing helpers directly on in-memory tracks: splitting, resizing and
 * dragging segments. It also tests the waveform reader, the reference audio stream that begins
 * part-way into a file, and saving timelines to the DMX library. Segments are built from a linear
 * dimmer ramp, so the value at any point can be worked out by hand. The reference WAV stores each
 * frame's own time, so peaks and start points can be checked exactly.
 */
using NAudio.Wave;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.Tests;

// The editor window cannot open here: its segment edits, waveform, reference audio and library
// saves run through the classes below; its undo history is followed through the code.
public sealed class DmxEditorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("dmx-editor-").FullName;
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>A dimmer rising linearly from 0 to 200 over the segment.</summary>
    private static DmxTimelineSegment Ramp(double start, double duration) => new()
    {
        Start = start, Duration = duration,
        Values = [new DmxTimelineValue { Offset = 1, Name = "Dimmer", Function = "Dimmer" }],
        Keyframes = [new() { Values = new() { [1] = 0 }, Curves = new() { [1] = new("Linear") } }, new() { Position = 1, Values = new() { [1] = 200 } }]
    };

    private static DmxTimelineTrack Track(params DmxTimelineSegment[] segments) => new() { Segments = [.. segments] };

    /// <summary>One second of stereo float audio whose every frame holds its own time in seconds.</summary>
    private string Wav()
    {
        var path = Path.Combine(_root, "reference.wav");
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(44100, 2));
        // The left channel holds +t and the right -t, so the largest magnitude in any run of
        // frames is always its last frame.
        for (var frame = 0; frame < 44100; frame++) writer.WriteSamples([frame / 44100f, -frame / 44100f], 0, 2);
        return path;
    }

    [Fact]
    public void SplittingARampAtThePlayheadKeepsItsShapeInBothHalves()
    {
        var first = Ramp(0, 4);
        var track = Track(first);
        // Cutting 0.04 s before the end yields no new segment.
        Assert.Null(DmxTimelineEditing.Split(track, first, 3.96));

        var second = DmxTimelineEditing.Split(track, first, 1.04)!;
        Assert.Equal([first, second], track.Segments);
        // The halves meet at 1.0 s, not at 1.04 s.
        Assert.Equal((0, 1.0, 1.0, 3.0), (first.Start, first.Duration, second.Start, second.Duration));
        // Evaluate takes a fraction of the segment. Halfway through the 1 s first half is 0.5 s
        // into a ramp climbing 50 a second, so 25, and its end is 50.
        Assert.Equal((25, 50), (DmxAnimation.Evaluate(first, .5)[1], DmxAnimation.Evaluate(first, 1)[1]));
        // The second half starts from 50, and halfway through its 3 s lies 2.5 s into the original
        // ramp, which gives 125.
        Assert.Equal((50, 125), (second.Values[0].Value, DmxAnimation.Evaluate(second, .5)[1]));
    }

    [Fact]
    public void ResizingStopsAtTheNeighboursAndKeepsATenthOfASecond()
    {
        var middle = Ramp(3, 2);
        var track = Track(Ramp(0, 2), middle, Ramp(7, 1));
        // Moving the start to 1.23 stops at the left neighbour's end, 2, and keeps the end at 5.
        DmxTimelineEditing.Resize(track, middle, true, 1.23);
        Assert.Equal((2.0, 3.0), (middle.Start, middle.Duration));
        // Stretching the end to 9 stops at the right neighbour's start, 7, which is 5 s after the
        // start at 2.
        DmxTimelineEditing.Resize(track, middle, false, 9);
        Assert.Equal(5.0, middle.Duration);
        // Shrinking to zero still keeps 0.1 s.
        DmxTimelineEditing.Resize(track, middle, false, 0);
        Assert.Equal(0.1, middle.Duration);
    }

    [Fact]
    public void ADraggedSegmentFillsTheGapItIsDroppedInOrStaysPut()
    {
        DmxTimelineSegment first = Ramp(0, 2), second = Ramp(4, 2), moving = Ramp(8, 3);
        var track = Track(first, second, moving);
        // The 3 s segment dropped into the 2 s gap between 2 and 4 is cut to fit and moves between
        // its new neighbours in the list.
        DmxTimelineEditing.MoveDraggedSegment(track, moving, 8, 3, 2.5, 2.4);
        Assert.Equal((2.0, 2.0), (moving.Start, moving.Duration));
        Assert.Equal([first, moving, second], track.Segments);

        // Dropped onto a neighbour, it is placed again from its own middle: where it was.
        DmxTimelineEditing.MoveDraggedSegment(track, moving, 2, 2, 5, 4.5);
        Assert.Equal((2.0, 2.0), (moving.Start, moving.Duration));
    }

    [Fact]
    public void TheWaveformHasOnePeakPerTenMillisecondsOfAudio()
    {
        var waveform = DmxWaveformReader.Read(Wav(), CancellationToken.None);

        Assert.Equal(.01, waveform.SecondsPerPeak, 9);
        // At 44100 Hz there are 441 frames per peak. Peak k is the last frame of its block, (441k
        // + 440) / 44100, and one second gives 100 peaks.
        Assert.Equal(Enumerable.Range(0, 100).Select(k => (441 * k + 440) / 44100f), waveform.Peaks);
    }

    [Fact]
    public void ReferenceAudioStartsExactlyAtTheRequestedSecond()
    {
        // The stream wraps the reference WAV so that it begins at 0.75 s.
        using var reader = new WaveFileReader(new ExactReferenceAudioStream(Wav(), .75));
        var first = new float[2];
        reader.ToSampleProvider().Read(first, 0, 2);

        // One second of audio minus 0.75 s leaves 0.25 s, and the first frame holds its own time,
        // 0.75.
        Assert.Equal(TimeSpan.FromSeconds(.25), reader.TotalTime);
        Assert.Equal([.75f, -.75f], first);
    }

    [Fact]
    public void SavingAgainUnderItsIdReplacesTheTimelineWithItsMediaAndLoop()
    {
        var library = new DmxLibraryService(_root);
        var mode = DmxProfilesPreview.CreateShowtecPar56().Modes[0];
        var segment = new DmxTimelineSegment { Values = [.. mode.Channels.Select(c => new DmxTimelineValue { Offset = c.Offset, Name = c.Name, Function = c.Function, IsOverride = true })] };
        // Saving with no id creates a timeline and returns its new id.
        var id = library.Save(null, "Show", [new DmxTimelineTrack { Name = "Par", ProfileName = "Par", Mode = mode, Segments = [segment] }]);

        // Saving again under that id returns the same id and replaces the name, loop and reference
        // path; the tracks passed are the ones just found.
        Assert.Equal(id, library.Save(id, "Show 2", library.Find(id)!.Timeline.Tracks, loop: true, referenceVideoPath: "song.mp3"));
        var saved = Assert.Single(library.List()).Timeline;
        // The library still holds a single timeline, and it has the single segment.
        Assert.Equal(("Show 2", true, "song.mp3", 1), (saved.Name, saved.Loop, saved.ReferenceVideoPath, saved.Tracks[0].Segments.Count));
    }
}
