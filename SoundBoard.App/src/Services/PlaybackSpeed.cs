using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SoundBoard.App.Services;

/// <summary>Playback rates applied by resampling.</summary>
public static class PlaybackSpeed
{
    public static IReadOnlyList<double> Rates { get; } = Array.AsReadOnly(new double[] { 1.0, 1.5, 2.0, 2.5, 3.0 });

    public static bool IsValid(double rate)
        => rate == 1.0 || rate == 1.5 || rate == 2.0 || rate == 2.5 || rate == 3.0;

    /// <summary>Applies the rate by resampling the source back to its own sample rate.</summary>
    public static ISampleProvider Apply(ISampleProvider source, double rate)
    {
        if (!IsValid(rate)) throw new ArgumentOutOfRangeException(nameof(rate));
        // Marking the stream with a higher sample rate and resampling back to the original rate
        // makes it play faster. At 1.5 with a 44,100 Hz source, the stream is labelled 66,150 Hz.
        return rate == 1.0 ? source : new WdlResamplingSampleProvider(new RatedSource(source, rate), source.WaveFormat.SampleRate);
    }

    /// <summary>Presents a source whose sample rate is scaled by the playback rate.</summary>
    private sealed class RatedSource : ISampleProvider
    {
        private readonly ISampleProvider source;
        public RatedSource(ISampleProvider source, double rate)
        {
            this.source = source;
            // The stream is declared as IEEE float because ISampleProvider delivers float samples.
            // checked makes an overflowing rate throw rather than wrap.
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(checked((int)Math.Round(source.WaveFormat.SampleRate * rate)), source.WaveFormat.Channels);
        }
        public WaveFormat WaveFormat { get; }
        public int Read(float[] buffer, int offset, int count) => source.Read(buffer, offset, count);
    }
}
