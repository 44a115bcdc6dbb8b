/*
 * Records an audio-sync diagnostic session. The constructor starts a background run that
 * loopback-captures every active render endpoint found at start, each on its own thread. Each
 * endpoint gets a WAV file and a packet log, and the folder also holds media and timeline
 * metadata. Ready reports how many endpoints started, and Completion gives the path of the final
 * zip. Stop, a five-minute timer or 512 MB of total PCM ends capture; Log rows go to a
 * TimelineSyncLog that the run drains before writing the summary.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace SoundBoard.App.Services;

internal sealed class TimelineAudioDiagnostic
{
    public string DirectoryPath { get; }
    /// <summary>
    /// The counter rises only when a worker finishes, so this turns true only after an endpoint
    /// that saw non-zero PCM has ended.
    /// </summary>
    public bool HasSignal => Volatile.Read(ref _signalEndpoints) > 0;
    public Task<int> Ready => _ready.Task;
    public Task<string> Completion { get; }
    private readonly TimelineSyncLog _events;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _resultsGate = new();
    private readonly List<object> _results = [];
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread that
    /// sets the result.
    /// </summary>
    private readonly TaskCompletionSource<int> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Shared by all capture workers through Interlocked, so the 512 MB cap applies to the total
    /// across endpoints.
    /// </summary>
    private long _bytes;
    private int _signalEndpoints;
    /// <summary>
    /// Converts Stopwatch ticks to 100 ns units: with a 3,000,000 Hz frequency, a timestamp of
    /// 3,000,000 becomes 10,000,000.
    /// </summary>
    public static long Qpc100ns => (long)(Stopwatch.GetTimestamp() * (10_000_000.0 / Stopwatch.Frequency));

    public TimelineAudioDiagnostic(string mediaPath, string timelineJson, string vlcVersion, string? root = null)
    {
        root ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaBoard", "Logs");
        // The GUID keeps two sessions started in the same second from sharing a folder.
        DirectoryPath = Path.Combine(root, $"audio-sync-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(DirectoryPath);
        _events = new TimelineSyncLog(DirectoryPath, 40_000_000);
        Completion = Task.Run(() => Run(mediaPath, timelineJson, vlcVersion));
    }

    public void Log(object value) => _events.Write(value);
    /// <summary>
    /// _stop is disposed when the run ends, so a late Stop is ignored instead of throwing.
    /// </summary>
    public void Stop() { try { _stop.Cancel(); } catch (ObjectDisposedException) { } }

    private async Task<string> Run(string mediaPath, string timelineJson, string vlcVersion)
    {
        // Bounds the whole session at five minutes even if Stop is never called.
        _stop.CancelAfter(TimeSpan.FromMinutes(5));
        var started = DateTime.UtcNow;
        try
        {
            // Hashing and tag reading run alongside capture and are awaited only after all workers
            // end; a media read failure is written into metadata.json instead.
            var metadata = Task.Run(async () =>
            {
                object media;
                try
                {
                    await using var input = File.OpenRead(mediaPath);
                    var sha256 = Convert.ToHexString(await SHA256.HashDataAsync(input));
                    using var tags = TagLib.File.Create(mediaPath);
                    media = new
                    {
                        fileName = Path.GetFileName(mediaPath),
                        bytes = input.Length,
                        sha256,
                        durationMs = tags.Properties.Duration.TotalMilliseconds,
                        sampleRate = tags.Properties.AudioSampleRate,
                        channels = tags.Properties.AudioChannels,
                        bitrateKbps = tags.Properties.AudioBitrate
                    };
                }
                catch (Exception ex) { media = new { fileName = Path.GetFileName(mediaPath), error = ex.Message }; }
                var meta = Path.Combine(DirectoryPath, "metadata.json");
                var metaJson = JsonSerializer.Serialize(new
                {
                    schemaVersion = 1, startedUtc = started,
                    appVersion = typeof(TimelineAudioDiagnostic).Assembly.GetName().Version?.ToString(),
                    vlcVersion, os = RuntimeInformation.OSDescription, architecture = RuntimeInformation.ProcessArchitecture.ToString(),
                    processorCount = Environment.ProcessorCount, qpcFrequency = Stopwatch.Frequency,
                    timing = "100 ns; same origin as packet qpc_100ns and cursor qpc_100ns",
                    media, additionalAudio = "All active Windows render endpoints. Includes other applications. No microphone. No automatic upload.",
                    limitations = "Windows engine loopback, not acoustic measurement. External/Bluetooth hardware latency is not measured."
                }, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(meta, metaJson);
            });
            await File.WriteAllTextAsync(Path.Combine(DirectoryPath, "timeline.json"), timelineJson);
            using var enumerator = new MMDeviceEnumerator();
            var endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            var ids = new List<string>();
            // Only IDs are kept; each worker opens its own enumerator and device on its own
            // thread.
            for (var i = 0; i < endpoints.Count; i++) using (var endpoint = endpoints[i]) ids.Add(endpoint.ID);
            var ready = ids.Select(_ => new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)).ToArray();
            // LongRunning gives each polling loop a dedicated thread rather than holding pool
            // threads for minutes.
            var workers = ids.Select((id, i) => Task.Factory.StartNew(() => Capture(id, i, ready[i]), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)).ToArray();
            // Each worker resolves its source true after Start or false on failure, so this
            // finishes once every endpoint has started or failed.
            var open = await Task.WhenAll(ready.Select(r => r.Task));
            _ready.TrySetResult(open.Count(v => v));
            await Task.WhenAll(workers);
            await metadata;
        }
        catch (Exception ex) { _ready.TrySetException(ex); Log(new { eventName = "capture_error", message = ex.Message, qpc_100ns = Qpc100ns }); }
        finally
        {
            // The event log must be completed and drained before the summary and zip so its file
            // is closed and whole.
            _events.Dispose(); await _events.Completion;
            var summaryPath = Path.Combine(DirectoryPath, "capture-summary.json");
            var summaryJson = JsonSerializer.Serialize(new { stoppedUtc = DateTime.UtcNow, bytes = _bytes, endpoints = _results, limits = "5 minutes or 512 MB total PCM; packet gaps and timestamp errors are preserved in packet logs" }, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(summaryPath, summaryJson);
            _stop.Dispose();
        }
        // The zip is written beside the folder, which stays in place; a run whose error was caught
        // above still produces one.
        var zip = DirectoryPath + ".zip";
        ZipFile.CreateFromDirectory(DirectoryPath, zip, CompressionLevel.Fastest, false);
        return zip;
    }

    /// <summary>
    /// In its finally it resolves ready (false if capture never started) and adds one result row,
    /// so Run's wait on ready completes even on failure.
    /// </summary>
    private void Capture(string id, int index, TaskCompletionSource<bool> ready)
    {
        long totalFrames = 0, packets = 0, discontinuities = 0, silent = 0; var signal = false; string? error = null;
        try
        {
            // DefaultFor treats any failure to look up a default endpoint as not the default.
            using var enumerator = new MMDeviceEnumerator(); bool DefaultFor(Role role) { try { using var d = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, role); return d.ID == id; } catch { return false; } }
            using var endpoint = enumerator.GetDevice(id); using var client = endpoint.AudioClient; var format = client.MixFormat;
            // Shared-mode loopback captures the engine's mix for this endpoint in its mix format,
            // with a requested one-second buffer (10,000,000 × 100 ns).
            client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.Loopback, 10_000_000, 0, format, Guid.Empty);
            using var capture = client.AudioCaptureClient; using var wav = new WaveFileWriter(Path.Combine(DirectoryPath, $"output-{index}.wav"), format); using var packetLog = new StreamWriter(Path.Combine(DirectoryPath, $"output-{index}-packets.jsonl"));
            File.WriteAllText(Path.Combine(DirectoryPath, $"output-{index}.json"), JsonSerializer.Serialize(new { index, id, friendlyName = endpoint.FriendlyName, mixFormat = format.ToString(), format.SampleRate, format.Channels, format.BitsPerSample, format.BlockAlign, bufferFrames = client.BufferSize, streamLatencyHns = client.StreamLatency, defaultPeriodHns = client.DefaultDevicePeriod, muted = endpoint.AudioEndpointVolume.Mute, volume = endpoint.AudioEndpointVolume.MasterVolumeLevelScalar, windowsDefaultMultimedia = DefaultFor(Role.Multimedia), windowsDefaultConsole = DefaultFor(Role.Console), windowsDefaultCommunications = DefaultFor(Role.Communications) }, new JsonSerializerOptions { WriteIndented = true }));
            // Ready becomes true only after Start succeeds, so Ready's count means endpoints
            // actually capturing.
            client.Start(); ready.TrySetResult(true);
            // Drains queued packets, then waits up to 10 ms or until stop; the buffer is released
            // even if copying fails, silent packets stay zero-filled, and a packet pushing the
            // shared total past 512 MB stops every worker and is not written.
            try { while (!_stop.IsCancellationRequested) { while (capture.GetNextPacketSize() > 0 && !_stop.IsCancellationRequested) { var data = capture.GetBuffer(out var frames, out var flags, out var position, out var qpc); byte[] pcm; try { pcm = new byte[frames * format.BlockAlign]; if ((flags & AudioClientBufferFlags.Silent) == 0) Marshal.Copy(data, pcm, 0, pcm.Length); } finally { capture.ReleaseBuffer(frames); } if (Interlocked.Add(ref _bytes, pcm.Length) > 512L * 1024 * 1024) { _stop.Cancel(); break; } if ((flags & AudioClientBufferFlags.DataDiscontinuity) != 0) discontinuities++; if ((flags & AudioClientBufferFlags.Silent) != 0) silent++;
                                    // Silent-flagged packets are all zeros, so only real data can
                                    // set signal.
                                    signal |= pcm.Any(b => b != 0);
                                    // startFrame is the running frame count.
                                    packetLog.WriteLine(JsonSerializer.Serialize(new { startFrame = totalFrames, frames, rawQpc = qpc, devicePosition = position, qpc_100ns = Qpc100ns, flags = flags.ToString(), validQpc = (flags & AudioClientBufferFlags.TimestampError) == 0 })); wav.Write(pcm, 0, pcm.Length); totalFrames += frames; packets++; } _stop.Token.WaitHandle.WaitOne(10); } } finally { client.Stop(); }
        }
        catch (Exception ex) { error = ex.Message; ready.TrySetResult(false); }
        finally { ready.TrySetResult(false); if (signal) Interlocked.Increment(ref _signalEndpoints); lock (_resultsGate) _results.Add(new { index, bytes = totalFrames, packets, discontinuities, silentPackets = silent, hadNonSilentPcm = signal, error }); }
    }
}

/// <summary>
/// Queues rows in a bounded channel and writes them as JSON lines from one background task: a
/// session header, each row flushed as written, then a closed line with the drop count.
/// </summary>
internal sealed class TimelineSyncLog : IDisposable
{
    public string Path { get; }
    internal Task Completion { get; }
    /// <summary>
    /// Capacity 4096; Write uses TryWrite, so a full queue drops the row and counts it instead of
    /// blocking.
    /// </summary>
    private readonly System.Threading.Channels.Channel<object> _queue = System.Threading.Channels.Channel.CreateBounded<object>(new System.Threading.Channels.BoundedChannelOptions(4096) { SingleReader = true, FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait });
    private int _dropped;
    public TimelineSyncLog(string? directory = null, long maxBytes = 10_000_000)
    {
        directory ??= System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaBoard", "Logs");
        // A millisecond timestamp plus a GUID gives a unique name, and CreateNew refuses to
        // overwrite an existing file.
        Path = System.IO.Path.Combine(directory, $"timeline-sync-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.jsonl");
        Completion = Task.Run(async () =>
        {
            try
            {
                Directory.CreateDirectory(directory);
                await using var file = new StreamWriter(new FileStream(Path, FileMode.CreateNew, FileAccess.Write, FileShare.Read));
                await file.WriteLineAsync(JsonSerializer.Serialize(new { eventName = "session", utc = DateTime.UtcNow, appVersion = typeof(TimelineSyncLog).Assembly.GetName().Version?.ToString(), intervalMs = 100, offsetMs = "timeline_ms - vlc_ms; positive means timeline ahead", limitation = "VLC reported input time, not measured speaker/picture presentation" }));
                long bytes = 0;
                await foreach (var row in _queue.Reader.ReadAllAsync())
                {
                    var json = JsonSerializer.Serialize(row);
                    // Counts characters of serialized rows, not encoded bytes; the session header
                    // is not counted.
                    bytes += json.Length;
                    // Past the limit, a marker line replaces the row and reading stops.
                    if (bytes > maxBytes) { await file.WriteLineAsync("{\"eventName\":\"size_limit\"}"); break; }
                    await file.WriteLineAsync(json); await file.FlushAsync();
                }
                await file.WriteLineAsync(JsonSerializer.Serialize(new { eventName = "closed", dropped = Volatile.Read(ref _dropped) }));
            }
            catch (Exception) { }
            finally { _queue.Writer.TryComplete(); }
        });
    }
    /// <summary>
    /// Fails once the writer is completed by Dispose or by the background task ending, so late rows
    /// only raise the drop count.
    /// </summary>
    public void Write(object row) { if (!_queue.Writer.TryWrite(row)) Interlocked.Increment(ref _dropped); }
    /// <summary>
    /// Completing the writer lets ReadAllAsync end after queued rows; await Completion to know the
    /// file is closed.
    /// </summary>
    public void Dispose() => _queue.Writer.TryComplete();
}
