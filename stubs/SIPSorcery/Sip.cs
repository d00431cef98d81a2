// Stand-in for the SIP part of the SIPSorcery library (namespaces SIPSorcery.SIP and
// SIPSorcery.SIP.App), which the package registry here does not serve. It holds only what
// src/Services/SipsorcerySipService.cs calls. No SIP message goes on the wire: a registrar that
// parses is accepted as a PBX would accept it, and the far end of an outgoing call rings, then
// answers.

namespace SIPSorcery.SIP
{
    public enum SIPResponseStatusCodesEnum
    {
        BusyHere = 486
    }

    public sealed class SIPTransport
    {
        public bool IsShutdown { get; private set; }

        /// <summary>
        /// Only the flag is set here; the library's Shutdown also closes the transport's SIP
        /// channels.
        /// </summary>
        public void Shutdown() => IsShutdown = true;
    }

    public sealed class SIPURI
    {
        public string Scheme { get; private init; } = "sip";
        public string User { get; private init; } = "";
        public string Host { get; private init; } = "";
        public int? Port { get; private init; }
        public IReadOnlyDictionary<string, string> Parameters { get; private init; } = new Dictionary<string, string>();

        /// <summary>
        /// Parses "sip:" and "sips:" URIs of the form scheme:[user@]host[:port][;name=value...].
        /// Throws FormatException for anything else.
        /// </summary>
        public static SIPURI ParseSIPURI(string uri)
        {
            var colon = uri?.IndexOf(':') ?? -1;
            var scheme = colon > 0 ? uri![..colon].ToLowerInvariant() : "";
            if (scheme is not ("sip" or "sips"))
                throw new FormatException($"\"{uri}\" is not a sip or sips URI.");

            var parts = uri![(colon + 1)..].Split(';');
            var address = parts[0];
            var at = address.LastIndexOf('@');
            var user = at >= 0 ? address[..at] : "";
            var hostPort = address[(at + 1)..];
            int? port = null;
            var portSeparator = hostPort.LastIndexOf(':');
            if (portSeparator >= 0 && !hostPort.EndsWith(']'))
            {
                if (!int.TryParse(hostPort[(portSeparator + 1)..], out var parsedPort) || parsedPort is < 1 or > 65535)
                    throw new FormatException($"\"{uri}\" has an invalid port.");
                port = parsedPort;
                hostPort = hostPort[..portSeparator];
            }

            var validHost = hostPort.StartsWith('[')
                ? hostPort.EndsWith(']') && hostPort[1..^1].All(c => Uri.IsHexDigit(c) || c is ':' or '.')
                : hostPort.Length > 0 && hostPort.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.');
            if (!validHost || user.Any(char.IsWhiteSpace))
                throw new FormatException($"\"{uri}\" has an invalid host or user.");

            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in parts.Skip(1).Where(p => p.Length > 0))
            {
                var equals = parameter.IndexOf('=');
                if (equals == 0) throw new FormatException($"\"{uri}\" has an invalid parameter.");
                parameters[equals < 0 ? parameter : parameter[..equals]] = equals < 0 ? "" : parameter[(equals + 1)..];
            }

            return new SIPURI { Scheme = scheme, User = user, Host = hostPort, Port = port, Parameters = parameters };
        }
    }

    public sealed class SIPFromHeader(SIPURI fromUri)
    {
        public SIPURI FromURI { get; } = fromUri;
    }

    public sealed class SIPHeader(SIPFromHeader? from)
    {
        public SIPFromHeader? From { get; } = from;
    }

    public sealed class SIPRequest(SIPHeader header)
    {
        public SIPHeader Header { get; } = header;
    }

    public sealed class SIPResponse(SIPResponseStatusCodesEnum status, string reasonPhrase)
    {
        public SIPResponseStatusCodesEnum Status { get; } = status;
        public string ReasonPhrase { get; } = reasonPhrase;
    }
}

namespace SIPSorcery.SIP.App
{
    using SIPSorcery.Media;

    public sealed class SIPRegistrationUserAgent(
        SIPTransport transport,
        string username,
        string password,
        string server,
        int expiry,
        int maxRegistrationAttemptTimeout,
        int registerFailureRetryInterval,
        int maxRegisterAttempts)
    {
        private volatile bool _stopped;

        public event Action<SIPURI, SIPResponse?>? RegistrationSuccessful;
        public event Action<SIPURI?, SIPResponse?, string>? RegistrationFailed;
        public event Action<SIPURI?, SIPResponse?, string>? RegistrationTemporaryFailure;
        public event Action<SIPURI?, SIPResponse?>? RegistrationRemoved;

        /// <summary>
        /// Raises RegistrationSuccessful from a background task when the registrar parses, else
        /// RegistrationFailed with the reason. Nothing is raised once Stop has been called.
        /// </summary>
        public void Start()
        {
            _ = Task.Run(() =>
            {
                SIPURI registrar;
                try { registrar = SIPURI.ParseSIPURI(server); }
                catch (FormatException error)
                {
                    if (!_stopped) RegistrationFailed?.Invoke(null, null, error.Message);
                    return;
                }
                if (!_stopped && !transport.IsShutdown) RegistrationSuccessful?.Invoke(registrar, null);
            });
        }

        /// <summary>
        /// The argument is ignored and nothing goes out; in the library, Stop with
        /// sendZeroExpiryRegister true sends a REGISTER with expiry zero to remove the binding.
        /// </summary>
        public void Stop(bool sendZeroExpiryRegister = true) => _stopped = true;
    }

    public sealed class SIPServerUserAgent(SIPRequest request)
    {
        public SIPResponseStatusCodesEnum? RejectedWith { get; private set; }

        public void Reject(SIPResponseStatusCodesEnum status) => RejectedWith = status;
    }

    public sealed class SIPUserAgent(SIPTransport transport, object? outboundProxy, bool isClientUserAgent)
    {
        /// <summary>How long the stand-in's far end rings before it answers.</summary>
        private static readonly TimeSpan RingTime = TimeSpan.FromMilliseconds(200);
        private TaskCompletionSource<bool>? _pendingCall;

        public bool IsCallActive { get; private set; }
        public bool IsCalling { get; private set; }
        public bool IsRinging { get; private set; }

        /// <summary>Never raised here: no INVITE reaches this machine.</summary>
        public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall;
        public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
        public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
        /// <summary>The argument is the ended dialogue; the stand-in has none to give.</summary>
        public event Action<object?>? OnCallHungup;

        /// <summary>
        /// The destination, credentials, media session and ringTimeout are ignored. The far end
        /// rings after half of RingTime (100 ms) and answers 200 ms later unless Cancel completes
        /// the pending call first. The library instead sends an INVITE and follows the far end's
        /// responses.
        /// </summary>
        public async Task<bool> Call(string destination, string username, string password, VoIPMediaSession? mediaSession, int ringTimeout)
        {
            var pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingCall = pending;
            IsCalling = true;
            await Task.Delay(RingTime / 2);
            if (pending.Task.IsCompleted) return await pending.Task;
            IsCalling = false;
            IsRinging = true;
            ClientCallRinging?.Invoke(this, new SIPResponse((SIPResponseStatusCodesEnum)180, "Ringing"));
            await Task.WhenAny(pending.Task, Task.Delay(RingTime));
            IsRinging = false;
            if (pending.TrySetResult(true)) IsCallActive = true;
            return await pending.Task;
        }

        public void Cancel()
        {
            IsCalling = IsRinging = false;
            if (_pendingCall?.TrySetResult(false) == true)
                ClientCallFailed?.Invoke(this, "Call cancelled by user.", null);
        }

        /// <summary>
        /// Only clears the flag; the library's Hangup also sends a BYE to end the dialogue.
        /// </summary>
        public void Hangup() => IsCallActive = false;

        public SIPServerUserAgent AcceptCall(SIPRequest request) => new(request);

        public Task<bool> Answer(SIPServerUserAgent incoming, VoIPMediaSession? mediaSession)
        {
            IsCallActive = incoming.RejectedWith is null;
            return Task.FromResult(IsCallActive);
        }

        /// <summary>
        /// Empty here; the library's PutOnHold sends a re-INVITE that puts the audio stream on
        /// hold.
        /// </summary>
        public void PutOnHold() { }

        public void TakeOffHold() { }

        /// <summary>
        /// No tone is sent here; the library sends DTMF as RTP events on the call's audio stream.
        /// </summary>
        public Task SendDtmf(byte tone) => IsCallActive
            ? Task.CompletedTask
            : Task.FromException(new InvalidOperationException("There is no active call."));

        /// <summary>Accepted at once; the original leg then ends, as a PBX's transfer would end it.</summary>
        public Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken cancellationToken,
            string[]? customHeaders, string username, string password)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IsCallActive = false;
            OnCallHungup?.Invoke(null);
            return Task.FromResult(true);
        }
    }
}
