/*
 * Wraps a SIPSorcery AudioEncoder without Opus, scaling microphone PCM before encoding and decoded
 * PCM after decoding. Both volume delegates are read on every call, so changes apply to the next
 * frame.
 */
using System;
using System.Collections.Generic;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace SytaNo.Services;

public sealed class VolumeAudioEncoder(
    Func<float> microphoneVolume,
    Func<float> speakerVolume) : IAudioEncoder
{
    private readonly AudioEncoder _encoder = new(includeOpus: false, includeNonPCMTelephoneEvent: false);

    public List<AudioFormat> SupportedFormats => _encoder.SupportedFormats;

    public byte[] EncodeAudio(short[] pcm, AudioFormat format)
        => _encoder.EncodeAudio(Scale(pcm, microphoneVolume()), format);

    public short[] DecodeAudio(byte[] encodedSample, AudioFormat format)
        => Scale(_encoder.DecodeAudio(encodedSample, format), speakerVolume());

    public static short[] Scale(short[] samples, float volume)
    {
        // A non-finite volume mutes. Other values clamp to 0..1, so 1.5 leaves samples unchanged
        // and products never overflow short.
        var safeVolume = float.IsFinite(volume) ? Math.Clamp(volume, 0f, 1f) : 0f;
        var scaled = new short[samples.Length];
        for (var index = 0; index < samples.Length; index++)
            scaled[index] = (short)(samples[index] * safeVolume);

        return scaled;
    }
}
