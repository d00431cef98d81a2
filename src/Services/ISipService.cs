/*
 * Contract for a SIP phone: registering an account, placing, answering, rejecting and ending
 * calls, adding a mobile number to a conference, hold, mute, recording and DTMF. Methods that
 * return CallResult report an outcome and a message. The rest return a bare Task, so their effect
 * is seen through StatusChanged and the IsMuted, IsHeld and IsRecording flags.
 */
using SytaNo.Models;

namespace SytaNo.Services;

public interface ISipService : IAsyncDisposable
{
    event EventHandler<SipStatusEvent>? StatusChanged;

    bool IsMuted { get; }
    bool IsHeld { get; }
    bool IsRecording { get; }

    Task RegisterAsync(SipAccount account, CancellationToken cancellationToken = default);
    Task<CallResult> MakeCallAsync(string destination, CancellationToken cancellationToken = default);
    Task<CallResult> AddConferenceMobileAsync(string mobileNumber, CancellationToken cancellationToken = default);
    Task AnswerAsync(CancellationToken cancellationToken = default);
    Task RejectAsync(CancellationToken cancellationToken = default);
    Task HangupAsync(CancellationToken cancellationToken = default);
    Task ToggleHoldAsync(CancellationToken cancellationToken = default);
    Task ToggleMuteAsync(CancellationToken cancellationToken = default);
    Task StartRecordingAsync(string filePath, CancellationToken cancellationToken = default);
    Task StopRecordingAsync(CancellationToken cancellationToken = default);
    Task SendDtmfAsync(char digit, CancellationToken cancellationToken = default);
}
