/*
 * Plays a validated timeline as 513-byte DMX frames, driven by a rate-scaled stopwatch. Position
 * is derived as _startAt plus the stopwatch time after _delaySeconds, times _rate, then wrapped
 * when looping or clamped to Duration. All clock fields are read and changed under _gate. Every
 * jump or play state change increments _clockRevision, which Snapshot exposes for coordinating
 * remote playback. RunAsync hands FrameAt to the output, which pulls frames at the current
 * Position.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SoundBoard.App.ViewModels;
namespace SoundBoard.App.Services
{
    public sealed class DmxTimelinePlayer
    {
        private readonly Stopwatch _clock = new(); private readonly object _gate = new(); private double _startAt,_delaySeconds; private readonly DmxTimelineDocument _document; private readonly DmxTestOutput _output; private long _clockRevision;
        /// <summary>
        /// Only four rates are allowed; on a change the position reached so far becomes the new
        /// start and the unused delay is kept, so the output does not jump.
        /// </summary>
        private double _rate = 1d; public double PlaybackRate { get { lock (_gate) return _rate; } set { if (value is not (.25 or .5 or .75 or 1)) throw new ArgumentOutOfRangeException(nameof(value)); lock (_gate) { if (_rate == value) return; var p=_clock.IsRunning; _startAt=Position; _delaySeconds=Math.Max(0,_delaySeconds-_clock.Elapsed.TotalSeconds); _clock.Reset(); _rate=value; _clockRevision++; if(p) _clock.Start(); } } }
        /// <summary>
        /// The host start time adds the remaining scheduled delay, in milliseconds, only while the
        /// clock runs.
        /// </summary>
        public EspPlaybackSnapshot Snapshot() { lock (_gate) return new(Position*1000,_clock.IsRunning,_clockRevision,EspPlaybackCoordinator.Now+(_clock.IsRunning?Math.Max(0,_delaySeconds-_clock.Elapsed.TotalSeconds)*1000:0),_rate); }
        public void StartClock(double seconds=0) { lock(_gate) { _delaySeconds=0; _startAt=Math.Clamp(seconds,0,Duration); _clock.Restart(); _clockRevision++; } }
        /// <summary>
        /// Playback starts at 0 once host time reaches hostMs; a time already past gives no delay.
        /// </summary>
        public void ScheduleClock(double hostMs) { lock(_gate) { _startAt=0; _delaySeconds=Math.Max(0,hostMs-EspPlaybackCoordinator.Now)/1000; _clock.Restart(); _clockRevision++; } }
        public double Duration { get; }
        /// <summary>
        /// Example: start 2 s, elapsed 5 s, delay 1 s, rate 0.5 gives 2 + 4 × 0.5 = 4 s.
        /// </summary>
        public double Position { get { lock (_gate) { var p=_startAt+Math.Max(0,_clock.Elapsed.TotalSeconds-_delaySeconds)*_rate; return _document.Loop ? p % Duration : Math.Min(Duration,p); } } }
        public DmxTimelinePlayer(double durationSeconds,bool loop) { if(!double.IsFinite(durationSeconds)||durationSeconds<=0) throw new ArgumentOutOfRangeException(nameof(durationSeconds)); _document=new(1,string.Empty,[],loop); Duration=durationSeconds; _output=new(null); }
        /// <summary>
        /// A JSON round trip gives the player its own copy, which is validated again so the copy is
        /// normalized too; Duration is the latest segment end of any track.
        /// </summary>
        public DmxTimelinePlayer(DmxTimelineDocument document,Func<IDmxFrameTransport>? transport=null) { DmxTimelineStore.Validate(document); _document=JsonSerializer.Deserialize<DmxTimelineDocument>(JsonSerializer.Serialize(document))!; DmxTimelineStore.Validate(_document); Duration=_document.Tracks.SelectMany(t=>t.Segments).Select(s=>s.Start+s.Duration).DefaultIfEmpty(0).Max(); if(Duration<=0) throw new InvalidOperationException(DesktopText.Get("UI_Add_at_least_one_segment_6bb76353")); _output=new(transport); }
        public void Pause() { lock (_gate) { if(_clock.IsRunning) _clockRevision++; _startAt=Position;_clock.Reset();_delaySeconds=0; } }
        public void Resume() { lock(_gate) { if(!_clock.IsRunning) _clockRevision++; _clock.Start(); } }
        /// <summary>
        /// Looping picks the shorter way round: with Duration 10, target 0.2 and current 9.9, delta
        /// −9.7 becomes +0.3. Drift within 0.1 s with matching play state is absorbed without a
        /// seek.
        /// </summary>
        public (bool Accepted,double Target,double Drift) Synchronize(double positionMs,bool isPlaying,bool forceSeek) { lock(_gate) { double seconds=_document.Loop?(positionMs/1000)%Duration:Math.Min(Duration,positionMs/1000),current=Position,delta=seconds-current; if(_document.Loop&&Math.Abs(delta)>Duration/2) delta+=delta>0?-Duration:Duration; bool seek=forceSeek||Math.Abs(delta)>.1||_clock.IsRunning!=isPlaying||(!_document.Loop&&seconds>=Duration); if(seek) { _startAt=seconds;_clock.Reset();_delaySeconds=0;_clockRevision++; } if(isPlaying) _clock.Start(); else _clock.Stop(); return (seek,Position*1000,delta*1000); } }
        /// <summary>
        /// Clamping just below Duration keeps a non-looping player producing frames, since FrameAt
        /// returns a blank frame at Duration.
        /// </summary>
        public void Seek(double seconds) { if(!double.IsFinite(seconds)) return; lock(_gate) { var was=_clock.IsRunning; _delaySeconds=0;_clockRevision++;_startAt=Math.Clamp(seconds,0,Math.Max(0,Duration-0.001)); _clock.Reset(); if(was) _clock.Start(); } }
        public Task RunAsync(string port,Action connected,CancellationToken token,double startSeconds=0,bool preserveClock=false)
            => !double.IsFinite(startSeconds) || startSeconds<0 || startSeconds>=Duration
                ? throw new ArgumentOutOfRangeException(nameof(startSeconds), DesktopText.Get("UI_Place_the_cursor_before_the_2d42d93f"))
                : _output.RunAsync(port,()=>{ if(!preserveClock) lock(_gate) { _startAt=startSeconds;_delaySeconds=0;_clock.Restart();_clockRevision++; } connected(); }, token,()=>
                {
                    var s=Position;
                    // Once a non-looping timeline reaches its end this yields null instead of a
                    // frame; a looping Position always stays below Duration.
                    return s<Duration?FrameAt(s):null;
                });
        public byte[] FrameAt(double seconds)
        {
            // Slot 0 is the DMX start code and stays zero, and channels not written by any track
            // stay zero too.
            var frame=new byte[513];
            if(!double.IsFinite(seconds)||seconds<0)
                return frame;
            if(_document.Loop)
                seconds%=Duration;
            else if(seconds>=Duration)
                return frame;
            // Group tracks produce no output themselves; they are passed to their members'
            // evaluation.
            foreach(var track in _document.Tracks.Where(t=>!t.IsGroup))
            {
                var group=track.GroupId is { } groupId
                    ?_document.Tracks.FirstOrDefault(t=>t.IsGroup&&t.Id==groupId)
                    :null;
                foreach(var(ch,value)in DmxGroupEvaluation.Evaluate(track,group,seconds))
                    frame[track.Address+ch-1]=(byte)value;
            }
            return frame;
        }
    }
}
