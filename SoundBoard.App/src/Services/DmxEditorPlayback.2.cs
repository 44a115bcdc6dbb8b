/*
 * Starts ESP-device timeline playback alongside a local DmxTimelinePlayer clock that follows it. A
 * supplied localClock starts immediately at startAt. Otherwise the coordinator's duration callback
 * creates the clock and advances it by the time elapsed since launch. The clock is paused however
 * the run ends.
 */
using System.Threading;

namespace SoundBoard.App.Services;

public sealed class DmxEditorPlayback
{
    private readonly IEspDmxDeviceService _service;
    private readonly EspNetworkMonitor? _monitor;
    public DmxEditorPlayback(IEspDmxDeviceService service,EspNetworkMonitor? monitor=null){_service=service;_monitor=monitor;}
    public async Task RunAsync(EspPlaybackTarget[] targets,Guid timelineId,double startAt,
        Action<DmxTimelinePlayer> started,Action ready,CancellationToken token,Action<string>? warning=null,
        DmxTimelinePlayer? localClock=null)
    {
        // Rejects NaN, infinities and negative start times.
        if(!double.IsFinite(startAt)||startAt<0)throw new ArgumentOutOfRangeException(nameof(startAt));
        var clock=localClock;var launch=EspPlaybackCoordinator.Now;
        try
        {
            token.ThrowIfCancellationRequested();
            if(clock!=null){clock.StartClock(startAt);started(clock);}
            await new EspPlaybackCoordinator(_service,_monitor).RunAsync(targets,
                new EspTimelinePayload(timelineId.ToString("N"),Array.Empty<byte>()),
                ()=>clock?.Snapshot()??new EspPlaybackSnapshot(startAt*1000,true,0,EspPlaybackCoordinator.Now,1),
                1,true,ready,token,warning,null,(int duration,bool loop)=>
                {
                    // A caller-supplied clock is already running, so the coordinator's timing is
                    // ignored.
                    if(localClock!=null)return;
                    clock=new DmxTimelinePlayer(duration/1000.0,loop);
                    // Example: startAt 10 s and the callback arrives 300 ms after launch, so the
                    // clock starts at 10.3 s.
                    clock.StartClock(startAt+(EspPlaybackCoordinator.Now-launch)/1000.0);
                    started(clock);
                });
        }
        finally{clock?.Pause();}
    }
}
