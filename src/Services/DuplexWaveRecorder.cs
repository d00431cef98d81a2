/*
 * Records a call as a stereo 8 kHz 16-bit WAV. Add decodes A-law or mu-law bytes into one queue
 * per side, and a timer mixes the queues into the file under the same lock, padding with silence.
 * Dispose flushes what remains and closes the file; after a write error, recording stops and Error
 * keeps the cause.
 */
using NAudio.Codecs;
using NAudio.Wave;
using System.Diagnostics;
using System.IO;

namespace SytaNo.Services;

public sealed class DuplexWaveRecorder : IDisposable
{
    private readonly WaveFileWriter _writer;
    private readonly Queue<short> _agent = new();
    private readonly Queue<short> _customer = new();
    private readonly object _sync = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Timer _timer;
    private long _written;
    private bool _disposed;
    public Exception? Error { get; private set; }

    public DuplexWaveRecorder(string path)
    {
        _writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 2));
        // The first tick fires after 80 ms, then every 20 ms.
        _timer = new Timer(_ => Tick(), null, 80, 20);
    }

    public void Add(byte[] encoded, bool aLaw, bool agent)
    {
        lock (_sync)
        {
            if (_disposed || Error != null) return;
            var queue = agent ? _agent : _customer;
            foreach (var value in encoded)
            {
                // Each queue holds at most 8000 samples, one second of audio, and drops its oldest
                // sample beyond that.
                if (queue.Count >= 8000) queue.Dequeue();
                queue.Enqueue(aLaw ? ALawDecoder.ALawToLinearSample(value) : MuLawDecoder.MuLawToLinearSample(value));
            }
        }
    }

    private void Tick()
    {
        lock (_sync)
        {
            if (_disposed || Error != null) return;
            try
            {
                // 480 samples is 60 ms at 8000 Hz; at 1.5 s elapsed the write target is 12000 -
                // 480 = 11520 samples.
                const long delayedSamples = 480;
                var elapsedSamples = (long)(_clock.Elapsed.TotalSeconds * 8000);
                WriteUntil(Math.Max(0, elapsedSamples - delayedSamples));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Error = error;
                _ = AppLog.WriteAsync("ERROR", "Call recording could not be written", error);
            }
        }
    }

    private void WriteUntil(long target)
    {
        while (_written < target)
        {
            var a = _agent.TryDequeue(out var x) ? x : (short)0;
            var c = _customer.TryDequeue(out var y) ? y : (short)0;
            // The two sides are averaged, and the result is written little-endian to both the left
            // and right channels.
            var mixed = (short)((a + c) / 2);
            _writer.WriteByte((byte)mixed); _writer.WriteByte((byte)(mixed >> 8));
            _writer.WriteByte((byte)mixed); _writer.WriteByte((byte)(mixed >> 8));
            _written++;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _timer.Dispose();
            try
            {
                // Flushes up to whichever is further: the current clock position or everything
                // still queued.
                if (Error == null) WriteUntil(Math.Max((long)(_clock.Elapsed.TotalSeconds * 8000), _written + Math.Max(_agent.Count, _customer.Count)));
            }
            finally { _writer.Dispose(); }
        }
    }
}
