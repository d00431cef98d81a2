/*
 * These tests drive SipsorcerySipService with no real registrar or audio device. Every
 * StatusChanged event is recorded in a list so assertions can check the order of registration and
 * call states. Registration finishes asynchronously, so RegisterAndWaitAsync polls that list until
 * an outcome other than Registering appears. Input is checked both before registration, where it
 * must be refused without publishing events, and after it, where actions fail because there is no
 * call. DisposeAsync releases the service after each test.
 */
using SytaNo.Models;
using SytaNo.Services;

namespace SytaNo.Tests;

/// <summary>SipsorcerySipService through the SIPSorcery stand-in (no SIP or audio device here).</summary>
public sealed class SipServiceTests : IAsyncDisposable
{
    private readonly SipsorcerySipService _sip = new();
    /// <summary>
    /// Events can be raised on another thread, so the handler and the poll both lock on this list.
    /// </summary>
    private readonly List<SipStatusEvent> _events = [];

    public SipServiceTests() => _sip.StatusChanged += (_, status) => { lock (_events) _events.Add(status); };

    private static SipAccount Account(string server = "127.0.0.1", string username = "1001") =>
        new() { SipServer = server, Username = username, Password = "secret" };

    private async Task<SipStatusEvent> RegisterAndWaitAsync(SipAccount account)
    {
        await _sip.RegisterAsync(account);
        // Polls up to 100 times at 20 ms, about two seconds, for the latest event to leave
        // Registering. A timeout exception keeps "nothing published" apart from a failed
        // registration.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            lock (_events)
                if (_events.LastOrDefault() is { Registration: not RegistrationState.Registering } status) return status;
            await Task.Delay(20);
        }
        throw new TimeoutException("No registration outcome was published.");
    }

    [Fact]
    public async Task Register_PublishesRegisteringThenRegistered()
    {
        var status = await RegisterAndWaitAsync(Account());

        Assert.Equal(RegistrationState.Registered, status.Registration);
        // The first event must be Registering, published before the outcome.
        Assert.Equal(RegistrationState.Registering, _events[0].Registration);
        Assert.Equal(CallState.Idle, status.Call);
    }

    [Fact]
    public async Task Register_ReportsARegistrarThatDoesNotParse_AndRefusesAnInvalidAccount()
    {
        // A space in the host makes the registrar unparseable, and this shows up as a Failed state
        // event rather than an exception.
        var status = await RegisterAndWaitAsync(Account(server: "pbx host"));
        Assert.Equal(RegistrationState.Failed, status.Registration);

        // An empty username, by contrast, throws at once.
        await Assert.ThrowsAsync<ArgumentException>(() => _sip.RegisterAsync(Account(username: "")));
    }

    [Fact]
    public async Task MakeCall_RefusesBadDestinations_AndCallingBeforeRegistration()
    {
        // A blank value, 256 characters, and an embedded newline are each refused, with a retry
        // prompt allowed.
        foreach (var destination in new[] { "  ", new string('1', 256), "10\n01" })
        {
            var refused = await _sip.MakeCallAsync(destination);
            Assert.Equal((false, "Enter a valid destination.", true), (refused.Success, refused.Message, refused.RetryPromptAllowed));
        }
        // Refused destinations publish no events. Calling before registration does publish a
        // Failed call state.
        Assert.Empty(_events);

        var unregistered = await _sip.MakeCallAsync("1002");
        Assert.False(unregistered.Success);
        Assert.Equal("Configure and register a SIP account first.", unregistered.Message);
        Assert.Equal(CallState.Failed, _events.Last().Call);
    }

    [Fact]
    public async Task Conference_AcceptsOnlyTenOrElevenDigitMobiles_AndNeedsAnActiveCall()
    {
        // Nine digits, an 11-digit number starting with 1, and a non-digit all get the same
        // message. This check runs before any registration or call check.
        foreach (var mobile in new[] { "712345678", "17123456789", "07123x56789" })
            Assert.Equal("Enter a valid 10-digit mobile number.", (await _sip.AddConferenceMobileAsync(mobile)).Message);

        await RegisterAndWaitAsync(Account());
        // The padded ten-digit number passes validation and fails only because no call is active.
        var noCall = await Assert.ThrowsAsync<InvalidOperationException>(() => _sip.AddConferenceMobileAsync(" 7123456789 "));
        Assert.Equal("There is no active call.", noCall.Message);
    }

    [Fact]
    public async Task InCallActions_RefuseWithoutACall()
    {
        // 'A' is out of range even before registration. '#' below passes that check and fails only
        // for lack of a call.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _sip.SendDtmfAsync('A'));
        await RegisterAndWaitAsync(Account());

        Assert.Equal("There is no active call.", (await Assert.ThrowsAsync<InvalidOperationException>(() => _sip.SendDtmfAsync('#'))).Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _sip.ToggleHoldAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => _sip.RejectAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => _sip.AnswerAsync());
        // Hangup has its own message, different from the other in-call actions.
        Assert.Equal("There is no call to hang up.", (await Assert.ThrowsAsync<InvalidOperationException>(() => _sip.HangupAsync())).Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _sip.StartRecordingAsync(Path.Combine(Path.GetTempPath(), "x.wav")));
    }

    public ValueTask DisposeAsync() => _sip.DisposeAsync();
}
