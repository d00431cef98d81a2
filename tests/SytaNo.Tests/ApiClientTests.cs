using SytaNo.Services;

namespace SytaNo.Tests;

/// <summary>Every server job, driven through DorbeVioApiClient against the API stand-in.</summary>
public sealed class ApiClientTests(ApiServerFixture server) : IClassFixture<ApiServerFixture>
{
    /// <summary>
    /// Shortens the many calls that take a token; no test here cancels anything.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task SignIn_ReturnsTheSessionAndAValidSipAccount()
    {
        using var api = new DorbeVioApiClient(server.BaseUri);
        var (session, account) = await api.LoginAndGetSipAccountAsync("asha", "asha-pass-1", None);

        Assert.Equal("Asha Rao", session.User.FullName);
        Assert.Equal("Northwind Contact Centre", session.Organization.Name);
        Assert.True(session.ExpiresAt > DateTimeOffset.UtcNow);
        Assert.Equal("1001", account.Username);
        // The account carries the registrar as a full SIP URI with its transport parameter, as the
        // SIP layer's URI parser expects.
        Assert.Equal("sip:127.0.0.1:5060;transport=udp", account.Registrar);
        // With no saved credentials, the signed-in client goes on with its own token.
        Assert.NotEmpty(await api.GetDispositionsAsync(None));
    }

    [Fact]
    public async Task SignIn_Failures_GiveTheirOwnMessages()
    {
        // A wrong password and an account with no SIP extension must each raise ApiException with
        // a distinct message, not a shared generic error.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => server.SignInAsync("asha", "not-the-password"));
        Assert.Equal("The username or password is incorrect.", wrong.Message);

        var noExtension = await Assert.ThrowsAsync<ApiException>(() => server.SignInAsync("meera", "meera-pass-1"));
        Assert.Contains("No active SIP extension", noExtension.Message);

        // A plain http base address is refused when the client is constructed, before any request
        // is made.
        Assert.Throws<ArgumentException>(() => new DorbeVioApiClient(new Uri("http://127.0.0.1:5443")));
    }

    [Fact]
    public async Task PasswordReset_SetsTheNewPasswordOnlyWithTheMailedCode()
    {
        using var api = new DorbeVioApiClient(server.BaseUri);
        Assert.Contains("reset code", await api.RequestPasswordResetCodeAsync("kiran", None));
        // The server logs the code in place of mailing it, and the fixture reads the latest
        // matching log line.
        var code = server.ResetCodeFor("kiran");

        var mismatch = await Assert.ThrowsAsync<ApiException>(() =>
            api.CompletePasswordResetAsync("kiran", code, "kiran-new-pass", "kiran-other-pass", None));
        Assert.Contains("do not match", mismatch.Message);
        // Picks a code that surely differs from the real one: if the mailed code is 000000 it
        // sends 111111, otherwise 000000.
        var wrongCode = await Assert.ThrowsAsync<ApiException>(() =>
            api.CompletePasswordResetAsync("kiran", code == "000000" ? "111111" : "000000", "kiran-new-pass", "kiran-new-pass", None));
        Assert.Contains("invalid or has expired", wrongCode.Message);

        Assert.Contains("reset", await api.CompletePasswordResetAsync("kiran", code, "kiran-new-pass", "kiran-new-pass", None));
        // After the reset the old password fails and only the new one signs in.
        await Assert.ThrowsAsync<ApiException>(() => server.SignInAsync("kiran", "kiran-pass-1"));
        var (session, _) = await server.SignInAsync("kiran", "kiran-new-pass");
        Assert.Equal("Kiran Das", session.User.FullName);
    }

    [Fact]
    public async Task RegisterOrganization_RecordsAPendingOrganization_AndRefusesABadEmail()
    {
        using var api = new DorbeVioApiClient(server.BaseUri);

        var result = await api.RegisterOrganizationAsync("Contoso Care", "Lee Park", "lee@contoso.example", null, null, None);
        Assert.Equal("PENDING", result.Status);
        Assert.False(string.IsNullOrWhiteSpace(result.Id));

        var refused = await Assert.ThrowsAsync<ApiException>(() =>
            api.RegisterOrganizationAsync("Contoso Care", "Lee Park", "not-an-email", "0123", "notes", None));
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("e-mail", refused.Message);
    }

    [Fact]
    public async Task WhatsAppSupport_IsReadWithoutSigningIn()
    {
        using var api = new DorbeVioApiClient(server.BaseUri);

        var support = await api.GetWhatsAppSupportConfigurationAsync(None);

        Assert.Equal((true, "+91 98450 12345"), (support.Enabled, support.Number));
    }

    [Fact]
    public async Task OrganizationDetails_ComputeTheLicenceFromTheDataAndToday()
    {
        var (session, _) = await server.SignInAsync("asha", "asha-pass-1");
        using var api = new DorbeVioApiClient(session);

        var details = await api.GetOrganizationDetailsAsync(None);

        Assert.Equal("NORTHWIND", details.Organization.Code);
        Assert.Equal("Professional", details.License.PlanName);
        Assert.True(details.License.AccessAllowed);
        Assert.Equal(4, details.License.ActiveUsers);
        Assert.Equal((new DateTime(2099, 12, 31) - DateTime.UtcNow.Date).Days, details.License.RemainingDays);
    }

    [Fact]
    public async Task DesktopCall_IsReportedFromCreateThroughItsResultToItsHistoryRow()
    {
        var (session, _) = await server.SignInAsync("asha", "asha-pass-1");
        using var api = new DorbeVioApiClient(session);
        // Ten random digits after a leading 0 give an 11-character number that is unique to this
        // run, so the history query below matches only this call.
        var number = "0" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        var options = await api.GetDispositionsAsync(None);
        var callback = options.Single(option => option.RequiresNote && option.Code == "CALLBACK");
        // Starting 30 seconds back keeps the event times at +5, +10 and +25 seconds all in the
        // past.
        var started = DateTimeOffset.UtcNow.AddSeconds(-30);

        var callId = Guid.NewGuid();
        await api.CreateCallAsync(callId, "OUTBOUND", number, started, None);
        await api.SendCallEventAsync(callId, "RINGING", started.AddSeconds(5), None);
        await api.SendCallEventAsync(callId, "ANSWERED", started.AddSeconds(10), None);
        await api.SendCallEventAsync(callId, "ENDED", started.AddSeconds(25), None);
        // A note of only spaces counts as missing for a disposition code that requires one.
        var noNote = await Assert.ThrowsAsync<ApiException>(() => api.SubmitDispositionAsync(callId, callback.Code, "  ", DateTimeOffset.UtcNow, None));
        Assert.Contains("note is required", noNote.Message);
        var unknown = await Assert.ThrowsAsync<ApiException>(() => api.SubmitDispositionAsync(Guid.NewGuid(), "SALE", null, DateTimeOffset.UtcNow, None));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, unknown.StatusCode);
        // The padded note comes back trimmed as "after six" in the history row.
        await api.SubmitDispositionAsync(callId, callback.Code, " after six ", DateTimeOffset.UtcNow, None);

        var row = Assert.Single((await api.GetCallHistoryAsync(1, 50, null, null, number, None)).Items);
        Assert.Equal((callId, "ENDED", "Call back", "after six"), (row.CallId, row.State, row.Disposition, row.Note));
        // Duration 25 runs from creation to ENDED at +25 seconds; talk time 15 runs from ANSWERED
        // at +10 to ENDED at +25.
        Assert.Equal((25, 15), (row.DurationSeconds, row.TalkSeconds));
        // Once a call has ended, any further event is refused with 409 Conflict.
        var ended = await Assert.ThrowsAsync<ApiException>(() => api.SendCallEventAsync(callId, "FAILED", DateTimeOffset.UtcNow, None));
        Assert.Equal(System.Net.HttpStatusCode.Conflict, ended.StatusCode);
    }

    [Fact]
    public async Task CallHistory_FiltersAndClampsThePage()
    {
        var (session, _) = await server.SignInAsync("asha", "asha-pass-1");
        using var api = new DorbeVioApiClient(session);
        var number = "0" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        // Makes two outbound calls and one inbound call. Their start times are now, now minus 1
        // second and now minus 2 seconds, so the inbound call is the oldest.
        for (var index = 0; index < 3; index++)
            await api.CreateCallAsync(Guid.NewGuid(), index == 2 ? "INBOUND" : "OUTBOUND", number, DateTimeOffset.UtcNow.AddSeconds(-index), None);

        // Page 9 of size 2 is clamped to the last page: 3 items make 2 pages. That page holds only
        // the oldest call, the inbound one, so the list runs newest first.
        var last = await api.GetCallHistoryAsync(9, 2, DateTime.Today, DateTime.Today, number, None);
        Assert.Equal((2, 2, 3), (last.Page, last.TotalPages, last.TotalItems));
        Assert.Equal("INBOUND", Assert.Single(last.Items).Direction);
        Assert.Equal(2, (await api.GetCallHistoryAsync(1, 50, null, null, number, None, direction: "OUTBOUND")).TotalItems);
        // A window from two days ago to yesterday leaves out calls made today.
        Assert.Equal(0, (await api.GetCallHistoryAsync(1, 50, DateTime.Today.AddDays(-2), DateTime.Today.AddDays(-1), number, None)).TotalItems);
    }

    [Fact]
    public async Task MobileSessionAndCall_RunFromConnectThroughDialToTheCallReport()
    {
        var (session, _) = await server.SignInAsync("ravi", "ravi-pass-1");
        using var api = new DorbeVioApiClient(session);
        var configuration = await api.GetMobileConfigurationAsync(None);
        // This user's mobile configuration is enabled and persistent, but no phone session is
        // connected yet.
        Assert.True(configuration.Enabled && configuration.Persistent && configuration.Session is null);

        // Dialling without a session id is refused with a prompt to connect the Android phone.
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.SendMobileCallAsync(Guid.NewGuid(), "dial", "09876543210", None));
        Assert.Contains("Connect Android", refused.Message);
        var sessionId = Guid.NewGuid();
        // Connecting opens the session in RINGING state, and a heartbeat then reports that
        // dialling is allowed.
        Assert.Equal("RINGING", (await api.SendMobileSessionAsync(sessionId, "connect", None)).State);
        Assert.True((await api.SendMobileSessionAsync(sessionId, "heartbeat", None)).CanDial);

        var callId = Guid.NewGuid();
        var dialled = await api.SendMobileCallAsync(callId, "dial", "09876543210", None, sessionId);
        Assert.True(dialled.ReportCreated && !dialled.Terminal);
        // A second dial on the same session is refused while the first call is still in progress.
        Assert.Contains("progress", (await Assert.ThrowsAsync<ApiException>(() =>
            api.SendMobileCallAsync(Guid.NewGuid(), "dial", "09876543211", None, sessionId))).Message);
        Assert.Equal(("CUSTOMER", "RINGING"), Step(await api.GetMobileCallAsync(callId, None)));
        var answered = await api.GetMobileCallAsync(callId, None);
        Assert.Equal(("CUSTOMER", "ANSWERED"), Step(answered));
        Assert.NotNull(answered.AnsweredAt);
        // While the call is live, the mobile configuration reports it as the current call.
        Assert.Equal(callId, (await api.GetMobileConfigurationAsync(None)).Call.CallId);
        Assert.True((await api.SendMobileCallAsync(callId, "hangup", null, None)).Terminal);
        // SALE needs no note, unlike CALLBACK in the desktop test.
        await api.SubmitDispositionAsync(callId, "SALE", null, DateTimeOffset.UtcNow, None);

        var row = Assert.Single((await api.GetCallHistoryAsync(1, 50, null, null, "09876543210", None)).Items);
        Assert.Equal(("ENDED", "Sale made"), (row.State, row.Disposition));
        // Disconnecting ends the session as terminal and gives a message for the user.
        var disconnected = await api.SendMobileSessionAsync(sessionId, "disconnect", None);
        Assert.True(disconnected.Terminal);
        Assert.False(string.IsNullOrWhiteSpace(disconnected.Message));
    }

    [Fact]
    public async Task Renewal_WithoutSavedCredentials_AsksTheUserToSignInAgain()
    {
        using var api = new DorbeVioApiClient(server.BaseUri);

        // The fixture points the config folder at an empty temporary directory. This client
        // therefore has neither a token nor saved credentials, and the renewal attempt fails with
        // a request to sign in again.
        var renewal = await Assert.ThrowsAsync<ApiException>(() => api.GetDispositionsAsync(None));
        Assert.Contains("cannot be renewed automatically", renewal.Message);
        // A call that does not renew is refused by the server without a token.
        var expired = await Assert.ThrowsAsync<ApiException>(() => api.GetOrganizationDetailsAsync(None));
        Assert.Contains("session has expired", expired.Message);
    }

    /// <summary>
    /// Reduces a mobile call status to its phase and state so each poll can be checked with one
    /// tuple.
    /// </summary>
    private static (string, string) Step(MobileCallStatus status) => (status.Phase, status.State);
}
