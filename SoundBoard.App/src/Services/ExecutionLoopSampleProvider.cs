/*
 * Wraps a decoder's sample stream so that, while its media execution has a decoder loop active,
 * playback runs up to the loop end and jumps back. The loop's opening is blended into its tail as
 * a linear crossfade. The constructor sizes a head buffer for that crossfade, and the first Read
 * fills it from the loop start and then restores the reader's position. Each looped Read caps
 * reads at the loop end and seeks past the crossfade when it wraps. Any failure during a looped
 * read finishes the execution as a playback error and is rethrown.
 */
using NAudio.Wave;

namespace SoundBoard.App.Services;

public sealed class ExecutionLoopSampleProvider : ISampleProvider
{
    private readonly WaveStream reader;
    private readonly ISampleProvider source;
    private readonly float[] _head;
    private double _crossfadeSeconds;
    private readonly double _loopStart;
    private bool _headInitialized;

    public ExecutionLoopSampleProvider(WaveStream reader, ISampleProvider source, MediaExecution? execution = null)
    {
        this.reader = reader;
        this.source = source;
        // The given execution is used first, then the one found for this reader, then the starting
        // one.
        execution ??= MediaExecution.ForDecoder(reader) ?? MediaExecution.Starting.Value;
        double end = execution?.LoopEnd > 0 ? Math.Min(execution.LoopEnd, reader.TotalTime.TotalSeconds) : reader.TotalTime.TotalSeconds;
        // The crossfade is capped at half the loop length so the head and the tail never overlap;
        // a 3 s loop allows at most 1.5 s.
        double crossfade = Math.Min(execution?.LoopCrossfadeSeconds ?? 0,
            Math.Max(0, (end - (execution?.LoopStart ?? 0)) / 2));
        // WaveFormat comes from source, so source must be assigned before this line. The head
        // holds at most 8388608 samples across all channels.
        int frames = (int)Math.Min(8388608 / WaveFormat.Channels, Math.Floor(crossfade * WaveFormat.SampleRate));
        _head = new float[frames * WaveFormat.Channels];
        _loopStart = execution?.LoopStart ?? 0;
    }

    private void InitializeHead()
    {
        // This runs once; if filling throws, the flag stays false and the next Read tries again.
        if (_headInitialized) return;
        if (_head.Length == 0)
        {
            _headInitialized = true;
            return;
        }

        // The reader's position is restored afterwards so that filling the head does not move
        // playback.
        long originalPosition = reader.Position;
        try
        {
            reader.CurrentTime = TimeSpan.FromSeconds(_loopStart);
            int offset = 0;
            while (offset < _head.Length)
            {
                int read = source.Read(_head, offset, _head.Length - offset);
                if (read == 0)
                {
                    throw new InvalidOperationException(DesktopText.Get("UI_Cannot_decode_the_loop_crossfade_799b1de2"));
                }
                offset += read;
            }
            // Seconds are taken from the buffer actually filled, so they follow the frame cap. An
            // empty head leaves the value at zero.
            _crossfadeSeconds = (double)_head.Length / WaveFormat.Channels / WaveFormat.SampleRate;
        }
        finally { reader.Position = originalPosition; }
        _headInitialized = true;
    }

    public WaveFormat WaveFormat => source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        // The execution is looked up on every call, so a loop that starts or stops takes effect at
        // the next buffer.
        var execution = MediaExecution.ForDecoder(reader);
        InitializeHead();
        if (execution?.DecoderLoopActive != true) return source.Read(buffer, offset, count);
        try
        {
            int rate = WaveFormat.SampleRate, channels = WaveFormat.Channels;
            double loopStart = execution!.LoopStart;
            double end = execution.LoopEnd > 0
                ? Math.Min(execution.LoopEnd, reader.TotalTime.TotalSeconds)
                : reader.TotalTime.TotalSeconds;
            // Loops with a negative start, non-finite bounds or a length under one frame are
            // rejected.
            if (!double.IsFinite(loopStart) || !double.IsFinite(end) || loopStart < 0 || end - loopStart < 1.0 / rate)
                throw new InvalidOperationException(DesktopText.Get("UI_Loop_requires_a_non_empty_17b79e60"));
            int filled = 0;
            int emptyReads = 0;
            while (filled < count)
            {
                if (!execution.DecoderLoopActive) return filled + source.Read(buffer, offset + filled, count - filled);
                // This counts the frames left before the loop end. The small epsilon stops
                // floating error in CurrentTime from dropping a frame that is exactly due.
                long remaining = (long)Math.Floor((end - reader.CurrentTime.TotalSeconds) * rate + 0.0001);
                if (remaining <= 0)
                {
                    // Playback resumes after the crossfade length because those opening frames
                    // were already heard, blended into the tail.
                    reader.CurrentTime = TimeSpan.FromSeconds(loopStart + _crossfadeSeconds);
                    execution.DidLoop();
                    remaining = (long)Math.Floor((end - reader.CurrentTime.TotalSeconds) * rate + 0.0001);
                    if (remaining <= 0) throw new InvalidOperationException(DesktopText.Get("UI_Decoder_could_not_seek_to_2503f382"));
                }
                // Reads stop at the loop end. Capping the remaining frames at int.MaxValue /
                // channels keeps the multiplication in range.
                int samples = (int)Math.Min(count - filled, Math.Min((long)(int.MaxValue / channels), remaining) * channels);
                double sourceStart = reader.CurrentTime.TotalSeconds;
                int read = source.Read(buffer, offset + filled, samples);
                if (read == 0)
                {
                    // One empty read is treated as reaching the end and causes a wrap; a second
                    // one in a row means the decoder cannot supply the loop.
                    if (++emptyReads > 1) throw new InvalidOperationException(DesktopText.Get("UI_Decoder_returned_no_samples_after_16e6536c"));
                    reader.CurrentTime = TimeSpan.FromSeconds(loopStart + _crossfadeSeconds);
                    execution.DidLoop();
                    continue;
                }
                emptyReads = 0;
                if (_head.Length > 0)
                {
                    // crossfadeFrame is the frame index relative to the crossfade start; only frames
                    // 0 to headFrames-1 are blended.
                    long crossfadeFrame = (long)Math.Round((sourceStart - (end - _crossfadeSeconds)) * rate);
                    int headFrames = _head.Length / channels;
                    for (int index = 0; index < read; index++)
                    {
                        // Dividing index by channels turns a sample index into a frame offset
                        // within this read.
                        long loopFrame = crossfadeFrame + index / channels;
                        if (loopFrame >= 0 && loopFrame < headFrames)
                        {
                            // The head weight rises linearly to 1. With 480 head frames, frame 0
                            // mixes in 1/480 of the head and frame 479 is the head sample alone,
                            // which lines up with the wrap target.
                            float headWeight = (loopFrame + 1) / (float)headFrames;
                            float headSample = _head[loopFrame * channels + (index % channels)];
                            buffer[offset + filled + index] = buffer[offset + filled + index] * (1 - headWeight) + headSample * headWeight;
                        }
                    }
                }
                filled += read;
            }
            return filled;
        }
        catch
        {
            execution.Finish("playback_error");
            throw;
        }
    }
}
