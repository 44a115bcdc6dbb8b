using System.Runtime.CompilerServices;
using NAudio.Wave;

namespace SoundBoard.App.Services;

/// <summary>
/// One run of a button, from its start until it finishes, is stopped or is replaced. Read and
/// finished from the UI thread and from the audio thread alike.
/// </summary>
public sealed class MediaExecution
{
    private static readonly ConditionalWeakTable<WaveStream, MediaExecution> Decoders = new();
    private readonly object _gate = new();
    private bool _stopRequested;
    private bool _terminal;
    private string? _terminalStatus;
    private int _loops;
    private DateTime? _finishedAtUtc;

    public MediaExecution(Guid buttonId) => ButtonId = buttonId;

    /// <summary>The run being started on this flow, for audio parts created before it is attached to its decoder.</summary>
    public static AsyncLocal<MediaExecution?> Starting { get; } = new();

    public Guid ExecutionId { get; } = Guid.NewGuid();
    public Guid ButtonId { get; }
    public DateTime StartedAtUtc { get; } = DateTime.UtcNow;
    public bool AllowOverlap { get; init; }
    /// <summary>The playlist's progression, not the decoder, decides what follows this run.</summary>
    public bool ExternalSequencing { get; init; }
    public bool DecoderLoopEnabled { get; init; }
    public double LoopStart { get; init; }
    public double LoopEnd { get; init; }
    public double LoopCrossfadeSeconds { get; init; }
    public double PlaybackRate { get; init; } = 1;

    public bool IsStopRequested { get { lock (_gate) return _stopRequested; } }
    public bool Terminal { get { lock (_gate) return _terminal; } }
    public string? TerminalStatus { get { lock (_gate) return _terminalStatus; } }
    public bool CanResume { get { lock (_gate) return !_terminal && !_stopRequested; } }
    public bool DecoderLoopActive { get { lock (_gate) return DecoderLoopEnabled && !_terminal && !_stopRequested; } }

    public static MediaExecution? ForDecoder(WaveStream decoder) => Decoders.TryGetValue(decoder, out var run) ? run : null;

    public void AttachDecoder(WaveStream decoder) => Decoders.AddOrUpdate(decoder, this);

    /// <summary>Marks the run as stopping; false when it had already ended or been asked to stop.</summary>
    public bool RequestStop()
    {
        lock (_gate)
        {
            if (_terminal || _stopRequested) return false;
            _stopRequested = true;
            return true;
        }
    }

    public void DidLoop() { lock (_gate) _loops++; }

    /// <summary>Ends the run once; the first reason wins. No reason means it played to its end.</summary>
    public void Finish(string? reason)
    {
        lock (_gate)
        {
            if (_terminal) return;
            _terminal = true;
            _terminalStatus = reason ?? "completed";
            _finishedAtUtc = DateTime.UtcNow;
        }
    }

    public void Replaced() => Finish("replaced");

    public object Snapshot()
    {
        lock (_gate)
        {
            return new
            {
                executionId = ExecutionId,
                buttonId = ButtonId,
                state = _terminal ? "finished" : _stopRequested ? "stopping" : "running",
                terminal = _terminal,
                terminalStatus = _terminalStatus,
                loops = _loops,
                startedAtUtc = StartedAtUtc,
                finishedAtUtc = _finishedAtUtc
            };
        }
    }
}
