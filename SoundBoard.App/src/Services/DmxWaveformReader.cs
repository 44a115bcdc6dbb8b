using NAudio.Wave;

namespace SoundBoard.App.Services;

/// <summary>
/// A clip's peak envelope: one peak in the range 0..1 per <see cref="SecondsPerPeak"/> of audio.
/// </summary>
public sealed record DmxWaveform(float[] Peaks, double SecondsPerPeak);

public static class DmxWaveformReader
{
    /// <summary>
    /// Reads the file's peak envelope. Each peak covers at least 10 ms of audio, and long files are
    /// spread over at most about 200,000 peaks.
    /// </summary>
    public static DmxWaveform Read(string path, CancellationToken cancellationToken)
    {
        using var reader = new AudioFileReader(path);
        int sampleRate = reader.WaveFormat.SampleRate;
        int channels = reader.WaveFormat.Channels;
        // Ten milliseconds or a two-hundred-thousandth of the duration, whichever is longer; at 48
        // kHz a one-minute file gives 480 samples per peak, a ten-hour file 8,640.
        int samplesPerPeak = Math.Max(1, (int)Math.Ceiling(sampleRate * Math.Max(0.01, reader.TotalTime.TotalSeconds / 200000d)));

        var peaks = new List<float>();
        // The buffer is a multiple of the channel count so a read of full buffers never splits a
        // frame.
        var buffer = new float[4096 * channels];
        var samples = 0L;
        float peak = 0;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int read = reader.Read(buffer, 0, buffer.Length);
            if (read == 0)
            {
                break;
            }

            for (int i = 0; i < read; i += channels)
            {
                // The bound on read guards a final read that ends partway through a frame.
                for (int channel = 0; channel < channels && i + channel < read; channel++)
                {
                    // Non-finite samples are skipped.
                    if (float.IsFinite(buffer[i + channel]))
                    {
                        peak = Math.Max(peak, Math.Abs(buffer[i + channel]));
                    }
                }

                // Counts frames, not individual samples, so samplesPerPeak is independent of
                // channel count.
                if (++samples >= samplesPerPeak)
                {
                    // Clamped because decoded float samples can exceed 1.
                    peaks.Add(Math.Min(1, peak));
                    samples = 0;
                    peak = 0;
                }
            }
        }

        // A trailing partial window still gets a peak of its own.
        if (samples > 0)
        {
            peaks.Add(Math.Min(1, peak));
        }

        // Seconds per peak come from the rounded-up frame count, e.g. 480 / 48,000 = 0.01 s.
        return new DmxWaveform([.. peaks], (double)samplesPerPeak / sampleRate);
    }
}
