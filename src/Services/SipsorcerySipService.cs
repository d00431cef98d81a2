/*
 * Runs a SIP softphone on SIPSorcery and NAudio: registration, outgoing and incoming calls, hold,
 * mute, DTMF, call recording to a file and a two-step conference built on transfer and dialling
 * codes. RegisterAsync must run first, because it creates the transport, user agent and
 * registration that every call operation checks for. Public operations that change call state take
 * the single-permit gate, while SIPSorcery and audio callbacks run outside it and only set flags,
 * drive ringback and report through Publish. Publish keeps the current registration and call state
 * that later decisions read. CreateMedia opens the audio devices for a call, and CloseMediaAsync
 * releases them together with ringback and recording.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using SytaNo.Models;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;
using SIPSorcery.Media;
using SIPSorcery.Net;

namespace SytaNo.Services;

public sealed class SipsorcerySipService : ISipService, IAsyncDisposable
{
    /// <summary>
    /// Allows one holder at a time. Device changes and the microphone test try it with a zero wait
    /// and refuse instead of queueing behind a call.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SIPTransport? _transport;
    private SIPRegistrationUserAgent? _registration;
    private SIPUserAgent? _userAgent;
    private SIPServerUserAgent? _incoming;
    private WindowsAudioEndPoint? _audio;
    private VoIPMediaSession? _media;
    private SipAccount? _account;
    private RegistrationState _registrationState;
    private CallState _callState = CallState.Idle;
    /// <summary>
    /// -1 is a valid choice here and skips the device-name check in CreateMedia.
    /// </summary>
    private int _microphoneIndex = -1, _speakerIndex = -1;
    private bool _outgoingCancelledByUser;
    private bool _ignoreNextHangup;
    private string? _lastCallFailure;
    /// <summary>
    /// Volatile because audio encoder and ringback delegates read these on audio threads while a
    /// call is running.
    /// </summary>
    private volatile float _microphoneVolume = 1, _speakerVolume = 1;
    private bool _disposed;
    /// <summary>
    /// Product names saved when devices are chosen, so CreateMedia can detect a device list that
    /// was reordered since then.
    /// </summary>
    private string? _microphoneName, _speakerName;
    /// <summary>
    /// Set from SIPSorcery event and RTP threads. MakeCallAsync resets them for each new call.
    /// </summary>
    private volatile bool _receivedCallProgress;
    private volatile bool _receivedEarlyAudio;
    /// <summary>
    /// Tells the ClientCallFailed handler to ignore the failure that the timeout's own Cancel
    /// causes.
    /// </summary>
    private bool _callSetupTimedOut;
    /// <summary>
    /// Started and stopped from SIP and RTP callbacks outside the gate, so it has its own lock.
    /// </summary>
    private WaveOut? _ringback;
    private readonly object _ringbackLock = new();
    private DuplexWaveRecorder? _recordingWriter;
    /// <summary>
    /// Guards the writer between audio threads that add frames and the start and stop calls.
    /// </summary>
    private readonly object _recordingLock = new();

    public event EventHandler<SipStatusEvent>? StatusChanged;

    public bool IsMuted { get; private set; }
    public bool IsHeld { get; private set; }
    /// <summary>
    /// Reads the writer without taking its lock.
    /// </summary>
    public bool IsRecording => _recordingWriter is not null;

    /// <summary>
    /// Values take effect during a call because the encoder and ringback read them through
    /// delegates. For example, 1.5 becomes 1 and -0.2 becomes 0.
    /// </summary>
    public void SetVolumeLevels(float microphone, float speaker)
    {
        _microphoneVolume = Math.Clamp(microphone, 0, 1);
        _speakerVolume = Math.Clamp(speaker, 0, 1);
    }

    public void SetAudioDevices(int microphoneIndex, int speakerIndex)
    {
        // Disconnect/device-change handlers run on NAudio/WPF threads. Never block those
        // callback threads behind an asynchronous call; refuse device changes safely instead.
        if (!_gate.Wait(0)) throw new InvalidOperationException("End the call before changing audio devices.");
        try
        {
            // Never tear down an audio endpoint while NAudio is still rendering/capturing.
            // A single disconnect can otherwise raise its device event repeatedly.
            if (_media is not null) throw new InvalidOperationException("End the call before changing audio devices.");
            // With two microphones, the accepted indexes are -1, 0 and 1. An index equal to
            // DeviceCount means the device has gone.
            if (microphoneIndex < -1 || microphoneIndex >= WaveIn.DeviceCount ||
                speakerIndex < -1 || speakerIndex >= WaveOut.DeviceCount)
                throw new InvalidOperationException("An audio device was disconnected. Refresh the device list.");

            _microphoneIndex = microphoneIndex;
            _speakerIndex = speakerIndex;
            _microphoneName = microphoneIndex < 0 ? null : WaveIn.GetCapabilities(microphoneIndex).ProductName;
            _speakerName = speakerIndex < 0 ? null : WaveOut.GetCapabilities(speakerIndex).ProductName;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Throws ArgumentException with every validation message joined, before waiting on the gate.
    /// </summary>
    public async Task RegisterAsync(SipAccount account, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        var validation = account.Validate();
        if (validation.Count > 0) throw new ArgumentException(string.Join(Environment.NewLine, validation), nameof(account));

        await _gate.WaitAsync(cancellationToken);
        try
        {
            ThrowIfDisposed();
            // Tears down any earlier transport and call without unregistering, so calling this
            // again replaces the whole stack.
            await ShutdownCoreAsync(false);
            _account = account;
            _transport = new SIPTransport();
            _userAgent = new SIPUserAgent(_transport, null, true);
            WireUserAgent(_userAgent);
            _registration = new SIPRegistrationUserAgent(
                _transport, account.Username, account.Password, account.Registrar,
                account.RegistrationExpirySeconds, 60, 300, 3);

            // These run on SIPSorcery threads outside the gate and keep whatever call state is
            // current.
            _registration.RegistrationSuccessful += (_, _) => Publish(RegistrationState.Registered, _callState, "Registered");
            _registration.RegistrationFailed += (_, _, error) => ReportRegistrationFailure(error);
            _registration.RegistrationTemporaryFailure += (_, _, error) => ReportRegistrationFailure(error);
            _registration.RegistrationRemoved += (_, _) => ReportRegistrationFailure("Registration removed by the SIP server.");
            // Published before Start, so a quick success or failure event comes after Registering
            // rather than before it.
            Publish(RegistrationState.Registering, CallState.Idle, "Registering…");
            _registration.Start();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Records for three seconds at 8 kHz, 16-bit mono and keeps the largest absolute sample. It
    /// returns that peak divided by 32768 and scaled by the microphone volume. For example, a peak
    /// of 16384 at volume 0.5 gives 0.25.
    /// </summary>
    public async Task<double> TestMicrophoneAsync(CancellationToken cancellationToken)
    {
        if (!await _gate.WaitAsync(0, cancellationToken)) throw new InvalidOperationException("End the call before testing the microphone.");
        try
        {
            if (_media is not null) throw new InvalidOperationException("End the call before testing the microphone.");
            using var input = new WaveIn { DeviceNumber = _microphoneIndex, WaveFormat = new WaveFormat(8_000, 16, 1) };
            var peak = 0;
            input.DataAvailable += (_, e) =>
            {
                // Steps two bytes at a time and stops before an odd trailing byte.
                for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
                {
                    var sample = Math.Abs((int)BitConverter.ToInt16(e.Buffer, i));
                    if (sample > Volatile.Read(ref peak)) Interlocked.Exchange(ref peak, sample);
                }
            };
            input.StartRecording();
            // StopRecording runs on cancellation too, before the using block disposes the device.
            try { await Task.Delay(3000, cancellationToken); }
            finally { input.StopRecording(); }
            return Volatile.Read(ref peak) / 32768d * _microphoneVolume;
        }
        finally { _gate.Release(); }
    }

    public async Task<CallResult> MakeCallAsync(string destination, CancellationToken cancellationToken = default)
    {
        // A null destination becomes empty and fails the check below without taking the gate.
        destination = destination?.Trim() ?? "";
        if (destination.Length == 0 || destination.Length > 255 || destination.Any(char.IsControl))
            return new CallResult(false, "Enter a valid destination.", RetryPromptAllowed: true);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            try
            {
                EnsureReady();
                // Only one call at a time. A busy agent gives a failed result instead of an
                // exception.
                if (_userAgent!.IsCallActive || _userAgent.IsCalling || _userAgent.IsRinging)
                    return new CallResult(false, "Another call is already in progress.", RetryPromptAllowed: true);
                // Throws if devices are missing or changed. The general catch below turns that
                // into a failed result.
                CreateMedia();
                // Per-call flags are reset before Call, so events from the previous call cannot
                // affect this one.
                _outgoingCancelledByUser = false;
                _lastCallFailure = null;
                _receivedCallProgress = false;
                _receivedEarlyAudio = false;
                _callSetupTimedOut = false;

                // A bare number gets the account's server, port and transport. For example, 1001
                // with server S, port 5060 and UDP becomes 1001@S:5060;transport=udp.
                var target = destination.Contains('@')
                    ? destination
                    : $"{destination}@{_account!.SipServer}:{_account.SipPort};transport={_account.Transport.ToLowerInvariant()}";
                Publish(_registrationState, CallState.Calling, "Calling...", destination);
                // Local ringback starts at once. ClientCallRinging may start it again, and early
                // audio stops it.
                StartRingback();
                var acceptedTask = _userAgent.Call(
                    target,
                    _account!.Username,
                    _account.Password,
                    _media,
                    0);
                // Waits up to 120 seconds, with the progress flag as the predicate. A
                // TimeoutException from here is handled below.
                var accepted = await CallSetupWaiter.WaitAsync(
                    acceptedTask,
                    () => _receivedCallProgress,
                    TimeSpan.FromSeconds(120),
                    cancellationToken);
                StopRingback();
                // A user hang-up during setup leaves accepted false. The
                // OperationCanceledException thrown here also reaches the catch below, which
                // cancels and closes media again.
                if (!accepted && _outgoingCancelledByUser)
                {
                    await CloseMediaAsync();
                    throw new OperationCanceledException("Call cancelled by user.");
                }
                if (!accepted)
                {
                    // The text comes from the ClientCallFailed handler, such as 486 Busy Here.
                    var failure = string.IsNullOrWhiteSpace(_lastCallFailure)
                        ? "The SIP server did not accept or answer the call."
                        : $"Server Response: {_lastCallFailure}";
                    Publish(_registrationState, CallState.Failed, failure, destination);
                    await CloseMediaAsync();
                    // Outcomes such as busy or declined turn off the retry prompt. Blank or
                    // unknown reasons keep it.
                    return new CallResult(
                        false,
                        failure,
                        RetryPromptAllowed: !IsNormalCallOutcome(_lastCallFailure));
                }
                Publish(_registrationState, CallState.Active, "Call connected", destination);
                return new CallResult(true, "Connected", RetryPromptAllowed: true);
            }
            catch (TimeoutException ex)
            {
                // The flag is set before Cancel, so the failure event caused by the cancel does
                // not overwrite the timeout message.
                _callSetupTimedOut = true;
                _userAgent?.Cancel();
                await CloseMediaAsync();
                Publish(_registrationState, CallState.Failed, ex.Message, destination);
                return new CallResult(false, ex.Message, RetryPromptAllowed: true);
            }
            catch (OperationCanceledException)
            {
                _userAgent?.Cancel();
                await CloseMediaAsync();
                throw;
            }
            catch (Exception ex)
            {
                // Any other error is logged and returned as a failed result rather than thrown.
                await AppLog.WriteAsync("ERROR", "Outgoing call failed", ex);
                Publish(_registrationState, CallState.Failed, "Call failed", destination);
                await CloseMediaAsync();
                return new CallResult(false, ex.Message, RetryPromptAllowed: true);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Parks the current call by blind transfer, waits for the local call to clear, then dials a
    /// conference number that contains the mobile.
    /// </summary>
    public async Task<CallResult> AddConferenceMobileAsync(string mobileNumber, CancellationToken cancellationToken = default)
    {
        var mobile = mobileNumber.Trim();
        // A 10-digit number gets a leading 0, so 7123456789 becomes 07123456789. Eleven digits
        // that start with 0 are kept as they are.
        if (mobile.Length == 10 && mobile.All(char.IsAsciiDigit)) mobile = "0" + mobile;
        if (mobile.Length != 11 || mobile[0] != '0' || !mobile.All(char.IsAsciiDigit))
            return new CallResult(false, "Enter a valid 10-digit mobile number.", RetryPromptAllowed: true);
        await _gate.WaitAsync(cancellationToken);
        string conferenceDestination;
        try
        {
            EnsureActiveCall();
            var extension = _account!.Username.Trim();
            if (extension.Length != 4 || !extension.All(char.IsAsciiDigit))
                return new CallResult(false, "Conference calling requires an assigned four-digit extension.", RetryPromptAllowed: true);
            // The transfer target is *88 followed by the four-digit extension on the account's
            // server.
            var parker = SIPURI.ParseSIPURI($"sip:*88{extension}@{_account.SipServer}:{_account.SipPort};transport={_account.Transport.ToLowerInvariant()}");
            // Set before the transfer, so the hang-up caused by the transfer is dropped by
            // HandleRemoteHangupAsync instead of being reported as ended.
            _ignoreNextHangup = true;
            Publish(_registrationState, CallState.Held, "Preparing conference", mobile);
            // The transfer is given 12 seconds and the account credentials.
            var transferred = await _userAgent!.BlindTransfer(parker, TimeSpan.FromSeconds(12), cancellationToken, null, _account.Username, _account.Password);
            if (!transferred)
            {
                _ignoreNextHangup = false;
                Publish(_registrationState, CallState.Active, "Conference transfer was not accepted");
                return new CallResult(false, "The call server did not accept the conference transfer.", RetryPromptAllowed: true);
            }
            await CloseMediaAsync();
            Publish(_registrationState, CallState.Ended, "Connecting conference", mobile);
            // Extension 1234 and mobile 07123456789 give *89123407123456789.
            conferenceDestination = $"*89{extension}{mobile}";
        }
        catch { _ignoreNextHangup = false; throw; }
        finally { _gate.Release(); }

        // Let the call server release the original leg before dialling the
        // conference number. Otherwise the softphone may briefly see itself as busy.
        var releaseDeadline = DateTimeOffset.UtcNow.AddSeconds(12);
        // The gate has been released, so SIPSorcery's hang-up handling can run. This polls every
        // 200 ms for up to 12 seconds.
        while (_userAgent?.IsCallActive == true || _userAgent?.IsCalling == true || _userAgent?.IsRinging == true)
        {
            if (DateTimeOffset.UtcNow >= releaseDeadline)
                return new CallResult(false, "The original call was transferred, but its local call slot did not close in time. Try again after a few seconds.", RetryPromptAllowed: true);
            await Task.Delay(200, cancellationToken);
        }
        await Task.Delay(300, cancellationToken);
        // MakeCallAsync takes the gate again. Only the success message is replaced.
        var result = await MakeCallAsync(conferenceDestination, cancellationToken);
        return result.Success ? new CallResult(true, "Conference connected", RetryPromptAllowed: true) : result;
    }

    public async Task AnswerAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            EnsureReady();
            if (_incoming is null) throw new InvalidOperationException("There is no incoming call to answer.");
            CreateMedia();
            // The incoming request is cleared whether or not the answer succeeds, so a later
            // Answer or Reject reports that there is no call. A failed or cancelled answer
            // releases the media and audio devices it opened.
            bool accepted;
            // WaitAsync only stops waiting on cancellation. The catch releases the devices that
            // CreateMedia opened.
            try { accepted = await _userAgent!.Answer(_incoming, _media).WaitAsync(cancellationToken); }
            catch { await CloseMediaAsync(); throw; }
            _incoming = null;
            if (!accepted) await CloseMediaAsync();
            Publish(_registrationState, accepted ? CallState.Active : CallState.Failed,
                accepted ? "Call connected" : "Answer failed");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Declines the pending call with SIP 486 Busy Here.
    /// </summary>
    public async Task RejectAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_incoming is null) throw new InvalidOperationException("There is no incoming call to reject.");
            _incoming.Reject(SIPResponseStatusCodesEnum.BusyHere);
            _incoming = null;
            Publish(_registrationState, CallState.Ended, "Call rejected");
        }
        finally { _gate.Release(); }
    }

    public async Task HangupAsync(CancellationToken cancellationToken = default)
    {
        var outgoingCallCancelled = _userAgent?.IsCalling == true || _userAgent?.IsRinging == true;
        if (outgoingCallCancelled)
        {
            // Let SIPSorcery send CANCEL through the still-open dialogue before waiting
            // for the call gate, so a pending INVITE is not left unanswered.
            _outgoingCancelledByUser = true;
            _userAgent!.Cancel();
        }
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Handles a pending incoming call first, then a call still being set up, then an
            // active call.
            if (_incoming is not null) { _incoming.Reject(SIPResponseStatusCodesEnum.BusyHere); _incoming = null; }
            else if (_userAgent?.IsCalling == true || _userAgent?.IsRinging == true) _userAgent.Cancel();
            else if (_userAgent?.IsCallActive == true) _userAgent.Hangup();
            else if (!outgoingCallCancelled) throw new InvalidOperationException("There is no call to hang up.");
            // Media is closed and Ended published in every branch that does not throw.
            await CloseMediaAsync();
            Publish(_registrationState, CallState.Ended, "Call ended");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Flips IsHeld only after the SIPSorcery call returns. While held, microphone frames are not
    /// recorded.
    /// </summary>
    public async Task ToggleHoldAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            EnsureActiveCall();
            if (IsHeld) _userAgent!.TakeOffHold(); else _userAgent!.PutOnHold();
            IsHeld = !IsHeld;
            Publish(_registrationState, IsHeld ? CallState.Held : CallState.Active,
                IsHeld ? "Call on hold" : "Call resumed");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The flag flips even with no active call. Publish applies it later when a call becomes
    /// Active.
    /// </summary>
    public async Task ToggleMuteAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            IsMuted = !IsMuted;
            if (_userAgent?.IsCallActive == true && _audio is not null)
            {
                if (IsMuted) await _audio.PauseAudio(); else await _audio.ResumeAudio();
            }
            Publish(_registrationState, _callState, IsMuted ? "Microphone muted" : "Microphone unmuted");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Does not take the gate. The recording lock alone keeps a second writer from being opened.
    /// </summary>
    public Task StartRecordingAsync(string filePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureActiveCall();
        lock (_recordingLock)
        {
            if (_recordingWriter is not null) throw new InvalidOperationException("The call is already being recorded.");
            // A path with a null directory part gives ArgumentException.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)
                ?? throw new ArgumentException("A recording folder is required.", nameof(filePath)));
            _recordingWriter = new DuplexWaveRecorder(filePath);
        }

        Publish(_registrationState, _callState, "Recording started");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The writer's error is read before StopRecordingCore clears the field. The writer is released
    /// before the IOException is thrown.
    /// </summary>
    public Task StopRecordingAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var writerError = _recordingWriter?.Error;
        StopRecordingCore();
        if (writerError is not null)
            throw new IOException("The recording could not be completed. Check available disk space and folder permissions.", writerError);
        Publish(_registrationState, _callState, "Recording saved");
        return Task.CompletedTask;
    }

    public async Task SendDtmfAsync(char digit, CancellationToken cancellationToken = default)
    {
        // Digits map by position: 0–9 to 0–9, * to 10 and # to 11, which are the RFC 4733 event
        // codes.
        var value = "0123456789*#".IndexOf(digit);
        if (value < 0) throw new ArgumentOutOfRangeException(nameof(digit));
        EnsureActiveCall();
        await _userAgent!.SendDtmf((byte)value).WaitAsync(cancellationToken);
    }

    /// <summary>
    /// These handlers run on SIPSorcery threads without the gate. They read and write the shared
    /// fields directly.
    /// </summary>
    private void WireUserAgent(SIPUserAgent agent)
    {
        agent.OnIncomingCall += (_, request) =>
        {
            // A second INVITE while one is pending or a call is active gets no handling here.
            if (_incoming is not null || agent.IsCallActive) return;
            // Kept until AnswerAsync, RejectAsync or HangupAsync uses and clears it.
            _incoming = agent.AcceptCall(request);
            Publish(_registrationState, CallState.Incoming, "Incoming call", request.Header.From?.FromURI?.User);
        };
        agent.ClientCallRinging += (_, _) =>
        {
            // Marks progress for the setup waiter in MakeCallAsync.
            _receivedCallProgress = true;
            if (!_receivedEarlyAudio) StartRingback();
            // Once early media is active, play those real provider/network tones
            // instead of the local ringback.
            Publish(_registrationState, CallState.Ringing, "Ringing...");
        };
        agent.ClientCallFailed += (_, error, response) =>
        {
            StopRingback();
            if (_callSetupTimedOut || _outgoingCancelledByUser) return;
            // With a response, the text is the status code and reason, such as 486 Busy Here.
            // Without one, it is the error text or a default.
            _lastCallFailure = response is null
                ? (string.IsNullOrWhiteSpace(error) ? "No response from the call server" : error)
                : $"{(int)response.Status} {response.ReasonPhrase}";
            Publish(_registrationState, CallState.Failed, $"Call failed: {_lastCallFailure}");
        };
        // Fire-and-forget, because cleanup must wait for the gate.
        agent.OnCallHungup += _ => _ = HandleRemoteHangupAsync();
    }

    /// <summary>
    /// Matches as a case-insensitive substring. For example, 480 Temporarily Unavailable matches.
    /// Null or blank reasons return false.
    /// </summary>
    private static bool IsNormalCallOutcome(string? reason) =>
        !string.IsNullOrWhiteSpace(reason) &&
        new[] { "call cancelled by user", "busy", "no answer", "not answered", "declined", "rejected",
            "request terminated", "temporarily unavailable", "normal clearing", "not found" }
        .Any(outcome => reason.Contains(outcome, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Ignores the hang-up set up by the conference transfer and any state that has already
    /// finished. A hang-up during Active or Held reports Ended, and one during Calling or Ringing
    /// reports Failed.
    /// </summary>
    private async Task HandleRemoteHangupAsync()
    {
        try
        {
            await _gate.WaitAsync();
            try
            {
                if (_ignoreNextHangup) { _ignoreNextHangup = false; return; }
                if (_callState is CallState.Idle or CallState.Ended or CallState.Failed) return;
                var wasConnected = _callState is CallState.Active or CallState.Held;
                await CloseMediaAsync();
                Publish(_registrationState, wasConnected ? CallState.Ended : CallState.Failed,
                    wasConnected ? "Call ended" : "Call could not be connected");
            }
            finally { _gate.Release(); }
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { await AppLog.WriteAsync("ERROR", "Remote hang-up cleanup failed", ex); }
    }

    /// <summary>
    /// Checks the device count, index range and saved names, then builds the audio endpoint and RTP
    /// session that MakeCallAsync and AnswerAsync pass to SIPSorcery.
    /// </summary>
    private void CreateMedia()
    {
        if (WaveIn.DeviceCount == 0 || WaveOut.DeviceCount == 0)
            throw new InvalidOperationException("Connect a microphone and speaker, then select them in Audio Devices.");
        if (_microphoneIndex >= WaveIn.DeviceCount || _speakerIndex >= WaveOut.DeviceCount)
            throw new InvalidOperationException("The selected audio device is unavailable. Refresh Audio Devices before calling.");
        if ((_microphoneIndex >= 0 && WaveIn.GetCapabilities(_microphoneIndex).ProductName != _microphoneName) ||
            (_speakerIndex >= 0 && WaveOut.GetCapabilities(_speakerIndex).ProductName != _speakerName))
            throw new InvalidOperationException("Audio devices changed. Refresh and apply your devices in Audio Devices.");

        // The encoder reads both volumes through delegates, so SetVolumeLevels affects a live
        // call.
        _audio = new WindowsAudioEndPoint(new VolumeAudioEncoder(
            () => _microphoneVolume, () => _speakerVolume), _speakerIndex, _microphoneIndex,
            false, false);
        // Limits negotiation to G.711 μ-law and A-law, the only codecs the recorder is given.
        _audio.RestrictFormats(format => format.Codec == AudioCodecsEnum.PCMU || format.Codec == AudioCodecsEnum.PCMA);
        // Microphone frames go to the recorder with true as the last argument. Frames are skipped
        // while muted or held.
        _audio.OnAudioSourceEncodedFrameReady += frame =>
        {
            if (IsMuted || IsHeld) return;
            if (frame.AudioFormat.Codec is not (AudioCodecsEnum.PCMU or AudioCodecsEnum.PCMA)) return;
            lock (_recordingLock)
            {
                _recordingWriter?.Add(
                    frame.EncodedAudio,
                    frame.AudioFormat.Codec == AudioCodecsEnum.PCMA,
                    true);
            }
        };
        _audio.OnAudioSourceError += error => Publish(_registrationState, _callState, $"Microphone error: {error}. Check Audio Devices.");
        _audio.OnAudioSinkError += error => Publish(_registrationState, _callState, $"Speaker error: {error}. Check Audio Devices.");
        _media = new VoIPMediaSession(_audio.ToMediaEndPoints()) { AcceptRtpFromAny = true };
        _media.OnRtpPacketReceived += RecordRemoteAudio;
        // Each new call starts off hold.
        IsHeld = false;
    }

    /// <summary>
    /// Any received audio packet with static payload type 0 or 8 counts as progress and as early
    /// audio, and stops ringback even when nothing is being recorded.
    /// </summary>
    private void RecordRemoteAudio(IPEndPoint remoteEndPoint, SDPMediaTypesEnum mediaType, RTPPacket packet)
    {
        if (mediaType != SDPMediaTypesEnum.audio) return;
        var payloadType = packet.Header.PayloadType;
        if (payloadType is not 0 and not 8) return;
        _receivedCallProgress = true;
        _receivedEarlyAudio = true;
        StopRingback();
        lock (_recordingLock)
        {
            if (_recordingWriter is null) return;
            _recordingWriter.Add(packet.Payload, payloadType == 8, false);
        }
    }
    private void StopRecordingCore()
    {
        lock (_recordingLock)
        {
            // The field is cleared in finally, so a Dispose that throws still leaves recording
            // stopped.
            try { _recordingWriter?.Dispose(); }
            finally { _recordingWriter = null; }
        }
    }

    private Task CloseMediaAsync()
    {
        StopRingback();
        try
        {
            StopRecordingCore();
        }
        // Always release the call media/audio devices even if the local file stream cannot
        // finalize; callers receive the recording exception after the media has been closed.
        finally
        {
            if (_media is not null) { _media.Close("call ended"); _media = null; }
            // Only this reference is dropped here. The endpoint is closed through the media
            // session.
            _audio = null;
            IsHeld = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Stores both states before raising the event, so handlers that query the service see the new
    /// state.
    /// </summary>
    private void Publish(RegistrationState registration, CallState call, string message, string? party = null)
    {
        // Puts mute back into effect when a call becomes Active while muted.
        if (call == CallState.Active && IsMuted && _audio is not null)
            _ = _audio.PauseAudio();
        _registrationState = registration; _callState = call;
        StatusChanged?.Invoke(this, new SipStatusEvent(registration, call, message, party));
        _ = AppLog.WriteAsync("INFO", message);
    }

    /// <summary>
    /// Marks registration Failed and keeps the current call state.
    /// </summary>
    private void ReportRegistrationFailure(string error)
    {
        _ = AppLog.WriteAsync("ERROR", $"SIP registration failed: {error}");
        Publish(RegistrationState.Failed, _callState, "Registration Status : Failed");
    }

    private void EnsureReady()
    {
        ThrowIfDisposed();
        if (_userAgent is null || _account is null) throw new InvalidOperationException("Configure and register a SIP account first.");
    }

    /// <summary>
    /// Does nothing if ringback is already playing or early audio has arrived. A playback error is
    /// logged and the call continues.
    /// </summary>
    private void StartRingback()
    {
        lock (_ringbackLock)
        {
            if (_ringback is not null || _receivedEarlyAudio) return;
            try
            {
                _ringback = new WaveOut { DeviceNumber = _speakerIndex };
                _ringback.Init(new RingbackWaveProvider(() => _speakerVolume));
                _ringback.Play();
            }
            catch (Exception ex)
            {
                _ringback?.Dispose();
                _ringback = null;
                _ = AppLog.WriteAsync("ERROR", "Ringback could not play", ex);
            }
        }
    }

    private void StopRingback()
    {
        lock (_ringbackLock)
        {
            _ringback?.Dispose();
            _ringback = null;
        }
    }
    private void EnsureActiveCall()
    {
        EnsureReady();
        if (!_userAgent!.IsCallActive) throw new InvalidOperationException("There is no active call.");
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// The unregister argument is passed to Stop. RegisterAsync passes false and DisposeAsync
    /// passes true.
    /// </summary>
    private async Task ShutdownCoreAsync(bool unregister)
    {
        if (_userAgent?.IsCallActive == true) _userAgent.Hangup();
        await CloseMediaAsync();
        _registration?.Stop(unregister);
        _registration = null; _userAgent = null; _incoming = null;
        _transport?.Shutdown(); _transport = null;
    }

    /// <summary>
    /// A second call returns early. After the first, the gate is disposed and later gate waits
    /// throw ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        await _gate.WaitAsync();
        try
        {
            await ShutdownCoreAsync(true);
            _disposed = true;
        }
        finally { _gate.Release(); _gate.Dispose(); }
    }
}
