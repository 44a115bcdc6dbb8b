/*
 * Keeps a playback clock for a DMX timeline and turns it into 513-byte frames. The position comes
 * from a start offset, a Stopwatch, an optional start delay and a rate, all read and changed under
 * one lock. Changes to the clock generally bump a revision counter that Snapshot reports.
 * Synchronize pulls the clock toward an outside position, and RunAsync gives the output a callback
 * that builds the frame at the current position, or null once the position reaches Duration.
 */
using System.Diagnostics;

namespace SoundBoard.App.Services;

public sealed class DmxTimelinePlayer
{
    private readonly DmxTimelineDocument _document;
    private readonly DmxTestOutput _output;
    private readonly Stopwatch _clock = new();
    private readonly object _gate = new();
    private double _rate = 1, _startAt, _delaySeconds;
    private long _clockRevision;
    public double PlaybackRate { get { lock (_gate) return _rate; } set
    {
        // The clock is rebased so that time already elapsed keeps its old rate. For example, at
        // position 4 with rate set to 2, _startAt becomes 4, so one second later the position is
        // 6.
        if(value!=.25&&value!=.5&&value!=.75 && !PlaybackSpeed.IsValid(value))throw new ArgumentOutOfRangeException(nameof(value)); lock(_gate){if(_rate==value)return;bool running=_clock.IsRunning;_startAt=Position;_delaySeconds=Math.Max(0,_delaySeconds-_clock.Elapsed.TotalSeconds);_clock.Reset();_rate=value;_clockRevision++;if(running)_clock.Start();}
    } }
    /// <summary>
    /// The start time is now plus whatever delay remains while running, in milliseconds.
    /// </summary>
    public EspPlaybackSnapshot Snapshot() { lock(_gate) return new(Position*1000, _clock.IsRunning,_clockRevision,EspPlaybackCoordinator.Now+(_clock.IsRunning?Math.Max(0,_delaySeconds-_clock.Elapsed.TotalSeconds)*1000:0),_rate); }
    public void StartClock(double seconds = 0){lock(_gate){_delaySeconds=0;_startAt=Math.Clamp(seconds,0,Duration);_clock.Restart();_clockRevision++;}}
    /// <summary>
    /// The position holds at 0 until hostMs. A hostMs 1500 ms ahead gives a 1.5 s delay.
    /// </summary>
    public void ScheduleClock(double hostMs){lock(_gate){_startAt=0;_delaySeconds=Math.Max(0,(hostMs-EspPlaybackCoordinator.Now)/1000);_clock.Restart();_clockRevision++;}}
    public double Duration { get; }
    /// <summary>
    /// Delayed time counts as zero. For example, _startAt 1, elapsed 3, delay 1 and rate 0.5 give
    /// 2. Looping wraps with modulo, and otherwise the position is clamped to Duration.
    /// </summary>
    public double Position { get { lock (_gate) { var p = _startAt + Math.Max(0, _clock.Elapsed.TotalSeconds - _delaySeconds) * _rate; return _document.Loop ? p % Duration : Math.Min(Duration, p); } } }
    public DmxTimelinePlayer(double durationSeconds, bool loop) { if (!double.IsFinite(durationSeconds) || durationSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(durationSeconds)); _document = new(1, "", [], loop); Duration = durationSeconds; _output = new(null); }
    /// <summary>
    /// A JSON round trip copies the document, so later edits by the caller don't reach playback.
    /// Duration is the latest segment end.
    /// </summary>
    public DmxTimelinePlayer(DmxTimelineDocument document, Func<IDmxFrameTransport>? transport = null) { DmxTimelineStore.Validate(document); _document=System.Text.Json.JsonSerializer.Deserialize<DmxTimelineDocument>(System.Text.Json.JsonSerializer.Serialize(document))!;DmxTimelineStore.Validate(_document); Duration = _document.Tracks.SelectMany(t=>t.Segments).Select(s=>s.Start+s.Duration).DefaultIfEmpty(0).Max(); if (Duration <= 0) throw new InvalidOperationException(DesktopText.Get("UI_Add_at_least_one_segment_6bb76353")); _output = new(transport); }
    public void Pause() { lock (_gate) { if(_clock.IsRunning)_clockRevision++; _startAt = Position; _clock.Reset(); _delaySeconds=0; } } public void Resume() { lock(_gate) { if(!_clock.IsRunning)_clockRevision++; _clock.Start(); } }
    /// <summary>
    /// While looping, delta takes the shorter way round. With Duration 10, current 9.8 and target
    /// 0.2, delta becomes +0.4, not -9.6.
    /// </summary>
    public (bool Corrected, double PositionMs, double OffsetMs) Synchronize(double positionMs, bool isPlaying, bool forceSeek) { lock(_gate){var target=_document.Loop?(positionMs/1000)%Duration:Math.Min(Duration,positionMs/1000);var current=Position;var delta=target-current;if(_document.Loop&&Math.Abs(delta)>Duration/2)delta+=delta>0?-Duration:Duration;bool correct=forceSeek||Math.Abs(delta)>.1||_clock.IsRunning!=isPlaying||(!_document.Loop&&target>=Duration);if(correct){_startAt=target;_clock.Reset();_delaySeconds=0;_clockRevision++;}if(isPlaying)_clock.Start();else _clock.Stop();return(correct,Position*1000,delta*1000);} }
    /// <summary>
    /// Clamping just under Duration keeps Position below the end.
    /// </summary>
    public void Seek(double seconds) { if (!double.IsFinite(seconds)) return; lock (_gate) { bool running = _clock.IsRunning; _delaySeconds=0;_clockRevision++;_startAt = Math.Clamp(seconds, 0, Math.Max(0, Duration - .001)); _clock.Reset(); if (running) _clock.Start(); } }
    /// <summary>
    /// With preserveClock, the clock set earlier, for example by ScheduleClock, is kept. Otherwise
    /// it restarts at startSeconds when the output connects.
    /// </summary>
    public Task RunAsync(string port, Action connected, CancellationToken token, double startSeconds = 0, bool preserveClock = false) { if (!double.IsFinite(startSeconds) || startSeconds < 0 || startSeconds >= Duration) throw new ArgumentOutOfRangeException(nameof(startSeconds), DesktopText.Get("UI_Place_the_cursor_before_the_2d42d93f")); return _output.RunAsync(port, () => { if (!preserveClock) { lock (_gate) { _startAt = startSeconds; _delaySeconds=0;_clock.Restart();_clockRevision++; } } connected(); }, token, () => { var position = Position; return position >= Duration ? null : FrameAt(position); }); }
    public byte[] FrameAt(double seconds) {
        // Out-of-range times give an all-zero frame.
        var frame = new byte[513]; if (!double.IsFinite(seconds) || seconds < 0) return frame; if (_document.Loop) seconds %= Duration; else if (seconds >= Duration) return frame;
        // Channel keys are 1-based offsets from the track address, so address 10 with key 1 writes
        // frame[10]. Group tracks only supply their settings to members.
        foreach (var track in _document.Tracks.Where(t=>!t.IsGroup)) { var group=track.GroupId is {} gid?_document.Tracks.FirstOrDefault(t=>t.IsGroup&&t.Id==gid):null; foreach (var kv in DmxGroupEvaluation.Evaluate(track,group,seconds)) frame[track.Address + kv.Key - 1] = (byte)kv.Value; }
        return frame;
    }
}

public sealed record DmxTimelineDocument(int Version, string Name, List<ViewModels.DmxTimelineTrack> Tracks,bool Loop=false,string? ReferenceVideoPath=null){public int GroupStrobeScaleVersion { get; init; } = 1;
    /// <summary>
    /// Version rises to at least 2 when any track is a group, belongs to one, or has a non-override
    /// value.
    /// </summary>
    public int Version { get; init; } = Tracks == null || !Tracks.Any(t => t != null && (t.IsGroup || t.GroupId.HasValue || t.Segments?.Any(s => s?.Values?.Any(v => v != null && !v.IsOverride) == true) == true)) ? Version : Math.Max(2, Version);}
