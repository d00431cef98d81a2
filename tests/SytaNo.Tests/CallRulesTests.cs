/*
 * Tests the call helpers that run without a server: dial-string filtering, the wait for call
 * setup, installer hash checking, volume scaling, the ringback tone and two-sided call recording.
 * Each test builds its own inputs, using temporary folders for the file tests. Each checks results
 * against values worked out in the test itself.
 */
using NAudio.Wave;
using SytaNo.Services;

namespace SytaNo.Tests;

/// <summary>The rules that dialling, call setup, recording, volumes and updates rest on.</summary>
public sealed class CallRulesTests
{
    [Fact]
    public void DialInput_KeepsOnlyDialableCharacters()
    {
        // Digits, #, * and + are kept and every other character is dropped; null gives an empty
        // string.
        Assert.Equal("0123#*+", DialInput.Sanitize("(0) 12-3#*+x"));
        Assert.Equal("", DialInput.Sanitize(null));
        Assert.True(DialInput.IsValid("+91*#0"));
        Assert.False(DialInput.IsValid("12a"));
        Assert.False(DialInput.IsValid(""));
        // Digits outside ASCII are not valid, and neither is an empty string.
        Assert.False(DialInput.IsValid("١٢"));
    }

    [Fact]
    public async Task CallSetupWaiter_ReturnsTheCallsResult_TimesOutWithoutProgress_AndWaitsOnWithIt()
    {
        // A call task that has already completed gives its own result at once.
        Assert.True(await CallSetupWaiter.WaitAsync(Task.FromResult(true), () => false, TimeSpan.FromSeconds(5), CancellationToken.None));

        var silent = new TaskCompletionSource<bool>();
        // With no progress reported, the wait ends with TimeoutException once the 50 ms limit
        // passes.
        var timeout = await Assert.ThrowsAsync<TimeoutException>(() =>
            CallSetupWaiter.WaitAsync(silent.Task, () => false, TimeSpan.FromMilliseconds(50), CancellationToken.None));
        Assert.Contains("No response from the call server", timeout.Message);

        var ringing = new TaskCompletionSource<bool>();
        // While the progress check returns true, the wait goes on past the limit: it is still open
        // after 150 ms, three times the limit, and then returns the call's false result.
        var waiting = CallSetupWaiter.WaitAsync(ringing.Task, () => true, TimeSpan.FromMilliseconds(50), CancellationToken.None);
        await Task.Delay(150);
        Assert.False(waiting.IsCompleted);
        ringing.SetResult(false);
        Assert.False(await waiting);

        using var cancelled = new CancellationTokenSource(50);
        // Cancelling the token after 50 ms ends the wait long before its 10-second limit.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            CallSetupWaiter.WaitAsync(new TaskCompletionSource<bool>().Task, () => true, TimeSpan.FromSeconds(10), cancelled.Token));
    }

    [Fact]
    public async Task InstallerDownloadVerifier_MovesOnlyAMatchingDownload()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var partial = Path.Combine(folder, "setup.exe.download");
        var installer = Path.Combine(folder, "setup.exe");
        await File.WriteAllTextAsync(partial, "installer bytes");
        // The expected digest is the lowercase hex SHA-256 of the bytes written above.
        var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("installer bytes"u8)).ToLowerInvariant();

        // A digest that does not match raises InvalidDataException, leaves the partial file in
        // place and creates no installer.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            InstallerDownloadVerifier.VerifyAndMoveAsync(partial, installer, new string('0', 64), CancellationToken.None));
        Assert.True(File.Exists(partial));
        Assert.False(File.Exists(installer));

        await InstallerDownloadVerifier.VerifyAndMoveAsync(partial, installer, digest, CancellationToken.None);
        Assert.Equal("installer bytes", await File.ReadAllTextAsync(installer));
        Assert.False(File.Exists(partial));
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void VolumeAudioEncoder_Scale_OnlyAttenuates_AndMutesOnNonFiniteVolumes()
    {
        short[] samples = [1000, -32768, 32767];

        // Half volume halves each sample, truncating toward zero: -32768 becomes -16384, and 32767
        // becomes 16383 rather than 16383.5.
        Assert.Equal([500, -16384, 16383], VolumeAudioEncoder.Scale(samples, 0.5f));
        // A volume above 1 leaves samples unchanged rather than amplifying them.
        Assert.Equal(samples, VolumeAudioEncoder.Scale(samples, 3f));
        Assert.Equal([0, 0, 0], VolumeAudioEncoder.Scale(samples, float.NaN));
        Assert.Equal([0, 0, 0], VolumeAudioEncoder.Scale(samples, -1f));
        // Scale returns a new array; the input is left as it was.
        Assert.Equal(1000, samples[0]);
    }

    [Fact]
    public void RingbackWaveProvider_PlaysOneSecondOfToneInEveryFour()
    {
        var ringback = new RingbackWaveProvider();
        // Eight seconds of 16-bit mono audio at 8 kHz is 2 × 8000 × 8 = 128000 bytes.
        var buffer = new byte[2 * 8000 * 8];

        Assert.Equal(buffer.Length, ringback.Read(buffer));

        double Loudest(int fromSecond, int toSecond) => Enumerable.Range(fromSecond * 8000, (toSecond - fromSecond) * 8000)
            .Max(sample => Math.Abs((double)BitConverter.ToInt16(buffer, sample * 2)));
        // The tone fills second 0 to 1 and second 4 to 5, with silence in between, so the cycle is
        // four seconds long.
        Assert.True(Loudest(0, 1) > 3000);
        Assert.Equal(0, Loudest(1, 4));
        Assert.True(Loudest(4, 5) > 3000);
        Assert.Equal(0, Loudest(5, 8));
        // The first sample is zero, so the tone starts at rest.
        Assert.Equal(0, BitConverter.ToInt16(buffer, 0));
    }

    [Fact]
    public void DuplexWaveRecorder_WritesBothSidesMixedInto8kHzStereo()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "call.wav");
        var recorder = new DuplexWaveRecorder(path);
        // Each side gets 800 bytes, which is 100 ms at 8 kHz. The agent side is mu-law and the
        // other side A-law.
        recorder.Add(Enumerable.Repeat((byte)0x00, 800).ToArray(), aLaw: false, agent: true);
        recorder.Add(Enumerable.Repeat((byte)0xD5, 800).ToArray(), aLaw: true, agent: false);
        recorder.Dispose();

        using var reader = new WaveFileReader(path);
        Assert.Equal((8000, 16, 2), (reader.WaveFormat.SampleRate, reader.WaveFormat.BitsPerSample, reader.WaveFormat.Channels));
        var frame = new byte[4];
        Assert.Equal(4, reader.Read(frame, 0, 4));
        // Both stereo channels hold the average of the two decoded sides.
        var expected = (short)((NAudio.Codecs.MuLawDecoder.MuLawToLinearSample(0x00) + NAudio.Codecs.ALawDecoder.ALawToLinearSample(0xD5)) / 2);
        Assert.Equal(expected, BitConverter.ToInt16(frame, 0));
        Assert.Equal(expected, BitConverter.ToInt16(frame, 2));
        Assert.True(reader.SampleCount >= 800);
    }
}
