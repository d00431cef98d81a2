// Stand-in for the media part of SIPSorcery (namespaces SIPSorcery.Media and SIPSorcery.Net) and for
// SIPSorceryMedia.Abstractions and SIPSorceryMedia.Windows, which the package registry here does not
// serve. It holds only what src/Services/SipsorcerySipService.cs and VolumeAudioEncoder.cs call. No
// RTP goes on the wire and no audio device is opened; the G.711 codecs are real (NAudio.Core).

namespace SIPSorceryMedia.Abstractions
{
    public enum AudioCodecsEnum
    {
        PCMU,
        PCMA
    }

    /// <summary>A codec with its static RTP payload type and clock rate.</summary>
    public readonly record struct AudioFormat(AudioCodecsEnum Codec, int FormatID, int ClockRate = 8000);

    public sealed record EncodedAudioFrame(AudioFormat AudioFormat, byte[] EncodedAudio);

    public sealed record MediaEndPoints(IReadOnlyList<AudioFormat> AudioFormats);

    public interface IAudioEncoder
    {
        List<AudioFormat> SupportedFormats { get; }
        byte[] EncodeAudio(short[] pcm, AudioFormat format);
        short[] DecodeAudio(byte[] encodedSample, AudioFormat format);
    }
}

namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum
    {
        audio
    }

    public sealed record RTPHeader(int PayloadType);

    public sealed record RTPPacket(RTPHeader Header, byte[] Payload);
}

namespace SIPSorcery.Media
{
    using System.Net;
    using NAudio.Codecs;
    using SIPSorcery.Net;
    using SIPSorceryMedia.Abstractions;

    /// <summary>G.711 mu-law (PCMU, payload type 0) and A-law (PCMA, payload type 8) at 8 kHz.</summary>
    public sealed class AudioEncoder(bool includeOpus, bool includeNonPCMTelephoneEvent) : IAudioEncoder
    {
        public List<AudioFormat> SupportedFormats { get; } =
            [new(AudioCodecsEnum.PCMU, 0), new(AudioCodecsEnum.PCMA, 8)];

        public byte[] EncodeAudio(short[] pcm, AudioFormat format) => format.Codec == AudioCodecsEnum.PCMA
            ? pcm.Select(ALawEncoder.LinearToALawSample).ToArray()
            : pcm.Select(MuLawEncoder.LinearToMuLawSample).ToArray();

        public short[] DecodeAudio(byte[] encodedSample, AudioFormat format) => format.Codec == AudioCodecsEnum.PCMA
            ? encodedSample.Select(ALawDecoder.ALawToLinearSample).ToArray()
            : encodedSample.Select(MuLawDecoder.MuLawToLinearSample).ToArray();
    }

    public sealed class VoIPMediaSession(MediaEndPoints mediaEndPoints)
    {
        public bool AcceptRtpFromAny { get; set; }

        /// <summary>Never raised here: no RTP reaches this machine.</summary>
        public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;

        public void Close(string reason) { }
    }
}

namespace SIPSorceryMedia.Windows
{
    using SIPSorceryMedia.Abstractions;

    /// <summary>Opens no device: it offers the encoder's formats and stays silent.</summary>
    public sealed class WindowsAudioEndPoint(
        IAudioEncoder audioEncoder,
        int audioOutDeviceIndex,
        int audioInDeviceIndex,
        bool disableSource,
        bool disableSink)
    {
        private Func<AudioFormat, bool> _filter = _ => true;

        /// <summary>Never raised here: no device is opened.</summary>
        public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
        public event Action<string>? OnAudioSourceError;
        public event Action<string>? OnAudioSinkError;

        public void RestrictFormats(Func<AudioFormat, bool> filter) => _filter = filter;

        public MediaEndPoints ToMediaEndPoints() => new(audioEncoder.SupportedFormats.Where(_filter).ToList());

        public Task PauseAudio() => Task.CompletedTask;

        public Task ResumeAudio() => Task.CompletedTask;
    }
}
