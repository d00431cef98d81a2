using NAudio.Wave;

namespace SytaNo.Services;

/// <summary>
/// Local ringback only. The carrier/PBX owns real ringing; never synthesize inbound rings.
/// </summary>
public sealed class RingbackWaveProvider(Func<float>? volume = null) : IWaveProvider
{
    /// <summary>
    /// Mono 16-bit PCM at 8 kHz, so one sample is two bytes and 8000 samples make one second.
    /// </summary>
    public WaveFormat WaveFormat { get; } = new(8000, 16, 1);
    private long _position;

    public int Read(Span<byte> buffer)
    {
        int samples = buffer.Length / 2;
        for (int i = 0; i < samples; i++)
        {
            long local = _position % 32000; // 4s cadence: 1s tone, 3s silence
            // Ramps gain over the first and last 80 samples (10 ms) of each tone burst so it
            // starts and stops without clicks.
            double cadence = local < 8000 ? Math.Min(1.0, Math.Min(local / 80.0, (8000 - local) / 80.0)) : 0.0;
            double t = _position / 8000.0;
            short sample = (short)((Math.Sin(2 * Math.PI * 440 * t) +
                                     Math.Sin(2 * Math.PI * 480 * t)) * 2600.0 * cadence * (volume?.Invoke() ?? 1f));
            // Little-endian: low byte first, matching the PCM format.
            buffer[i * 2] = (byte)sample;
            buffer[i * 2 + 1] = (byte)(sample >> 8);
            _position++;
        }
        // Always fills the whole even part of the buffer, so the tone never ends on its own.
        return samples * 2;
    }
}
