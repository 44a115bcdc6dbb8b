/*
 * Polls for ESP DMX devices in the background while enabled and caches the reachable ones. When a
 * preparation service is given, it also caches a clock estimate and a timeline archive for each
 * device. Readers get copies of the cache under the shared lock. Each enable starts a worker that
 * waits for the previous one, and results from a replaced worker are dropped.
 */
using System.Text.Json;

namespace SoundBoard.App.Services {
public sealed class EspNetworkMonitor:IDisposable{
 public static EspNetworkMonitor Shared{get;}=new(EspDmxDeviceService.ScanNetworkAsync);
 private readonly object gate=new();private readonly Func<CancellationToken,Task<EspDmxScan>> scan;private readonly Func<long> now;private readonly TimeSpan interval;
 /// <summary>
 /// lifetime is non-null only while enabled and identifies the current worker; observed holds now()
 /// at the last successful scan.
 /// </summary>
 private CancellationTokenSource? lifetime;private Task worker=Task.CompletedTask;private EspDmxScan latest=new([],false,false);private long observed;private bool initialized;
 public EspNetworkMonitor(Func<CancellationToken,Task<EspDmxScan>> scan,TimeSpan? interval=null,Func<long>? now=null,IEspDmxDeviceService? preparationService=null){this.preparationService=preparationService;this.scan=scan;this.interval=interval??TimeSpan.FromSeconds(3);this.now=now??(()=>Environment.TickCount64);}
 public bool Enabled{get{lock(gate)return lifetime is not null;}}
    private readonly Dictionary<string,(string Ip,EspClockEstimate Clock,JsonElement Archive,double MeasuredAt)> prepared=[];private readonly IEspDmxDeviceService? preparationService;
    public bool TryPreparation(EspDmxDevice device,out EspClockEstimate clock,out JsonElement archive){
        // A cached preparation counts only while monitoring is on, the device IP is unchanged, and
        // under 10,000 EspPlaybackCoordinator.Now units have passed since it was measured.
        lock(gate) if(lifetime is not null&&prepared.TryGetValue(device.Id,out var item)&&item.Ip==device.Ip&&EspPlaybackCoordinator.Now-item.MeasuredAt<10_000){clock=item.Clock;archive=item.Archive;return true;}
        clock=null!;archive=default;return false;
    }
    public void Invalidate(string id){lock(gate)prepared.Remove(id);}
 public void SetEnabled(bool enabled){
  Task prior;CancellationTokenSource owner;
  lock(gate){
   if(enabled==(lifetime is not null))return;
   // Any change, even re-enabling, cancels the old worker and clears all cached state so nothing
   // from the previous session is reported.
   lifetime?.Cancel();lifetime=null;prepared.Clear();initialized=false;latest=new([],false,false);
   if(!enabled)return;
   owner=new();lifetime=owner;prior=worker;
   // Awaiting prior keeps scan loops from overlapping, and the worker disposes its own token
   // source once it ends.
   worker=Task.Run(async()=>{try{await prior.ConfigureAwait(false);await Run(owner).ConfigureAwait(false);}finally{owner.Dispose();}});
  }
 }
 private async Task Run(CancellationTokenSource source){
    // A cancel from SetEnabled ends the loop, while a 5-second timeout or any other error becomes
    // NetworkFailed and keeps the old device list. The ReferenceEquals checks drop writes from a
    // replaced worker. Devices are prepared in parallel, and entries for failed or unreachable
    // devices are removed.
    try{while(!source.IsCancellationRequested){EspDmxScan result;try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(source.Token);timeout.CancelAfter(TimeSpan.FromSeconds(5));result=await scan(timeout.Token).ConfigureAwait(false);}catch(OperationCanceledException)when(source.IsCancellationRequested){return;}catch{result=new([],false,true);}lock(gate){if(!ReferenceEquals(lifetime,source))return;initialized=true;if(!result.NetworkFailed){latest=new(result.Devices.Where(d=>d.NetworkReachable&&d.IsReachable).ToArray(),false,false);observed=now();}else latest=latest with{NetworkFailed=true};}if(preparationService is not null&&!result.NetworkFailed){await Task.WhenAll(result.Devices.Where(d=>d.NetworkReachable&&d.IsReachable).Select(async device=>{try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(source.Token);timeout.CancelAfter(TimeSpan.FromSeconds(4));var measuredAt=EspPlaybackCoordinator.Now;var clock=await new EspPlaybackCoordinator(preparationService).MeasureAsync(device,timeout.Token);var archive=await EspTimelineArchive.ReadAsync(preparationService,device,EspDmxTransport.Wifi,timeout.Token);lock(gate)if(ReferenceEquals(lifetime,source))prepared[device.Id]=(device.Ip,clock,archive.Clone(),measuredAt);}catch{lock(gate)if(ReferenceEquals(lifetime,source))prepared.Remove(device.Id);}}));lock(gate)if(ReferenceEquals(lifetime,source))foreach(var id in prepared.Keys.Where(id=>!result.Devices.Any(d=>d.Id==id&&d.NetworkReachable)).ToArray())prepared.Remove(id);}await Task.Delay(interval,source.Token).ConfigureAwait(false);}}catch(OperationCanceledException)when(source.IsCancellationRequested){}
 }
 /// <summary>
 /// While enabled, this throws until the first pass finishes and never scans itself. For example, a
 /// last success at tick 5,000 read at 16,000 gives an empty list that keeps the NetworkFailed
 /// flag.
 /// </summary>
 public Task<EspDmxScan> GetOrScanAsync(IEspDmxDeviceService service,CancellationToken token){token.ThrowIfCancellationRequested();lock(gate){if(lifetime is not null){if(!initialized)throw new InvalidOperationException(DesktopText.Get("DMX_NetworkListStarting"));EspDmxScan result;if(now()-observed<=10_000){result=latest with{Devices=[.. latest.Devices]};}else result=new([],false,latest.NetworkFailed);return Task.FromResult(result);}}return service.ScanAsync(token);}
 /// <summary>
 /// Uses the same 10,000-tick freshness rule but never throws; Initializing is also true while
 /// disabled.
 /// </summary>
 public (bool Enabled,bool Initializing,EspDmxScan Scan) Snapshot(){lock(gate){var enabled=lifetime is not null;var initializing=!initialized;EspDmxScan result;if(lifetime is not null&&now()-observed<=10_000){result=latest with{Devices=[.. latest.Devices]};}else result=new([],false,latest.NetworkFailed);return (enabled,initializing,result);}}
 public void Dispose()=>SetEnabled(false);
}
}
