/*
 * Wraps one HTTPS HttpClient around the server's REST endpoints for sign-in, password reset,
 * organization registration, call reporting, call history, dispositions and mobile calling. A
 * client made from a base address alone can log in through LoginAndGetSipAccountAsync. A client
 * made from a saved AppSession starts with that session's token already attached. Either way, the
 * bearer token and its expiry live on the shared client and in _accessTokenExpiresAt. Many
 * authenticated calls first run EnsureAccessTokenAsync, which signs in again with saved
 * credentials when the token is close to expiry. Every non-success response passes through
 * EnsureSuccessAsync, so callers see only ApiException with a readable message.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SytaNo.Models;

namespace SytaNo.Services;

/// <summary>
/// Client for the DorbeVio 2.0.1 HTTPS API.
/// </summary>
public sealed class DorbeVioApiClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive binding, so PascalCase DTO
    /// records match camelCase JSON. Snake_case anonymous members such as call_id keep their
    /// written names because camel-casing only lowercases a leading capital.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// This one client is shared by all calls. Its default Authorization header holds the current
    /// bearer token, so replacing the header changes the token on every later request.
    /// </summary>
    private readonly HttpClient _http;

    public DorbeVioApiClient(Uri baseUri)
    {
        // The scheme check runs before the client is built, so a plain HTTP address never produces
        // an instance.
        if (baseUri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("The API address must use HTTPS.", nameof(baseUri));
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUri.GetLeftPart(UriPartial.Authority)),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>
    /// Restores a saved session by attaching its token and copying its expiry, so
    /// EnsureAccessTokenAsync can tell whether the restored token is still usable.
    /// </summary>
    public DorbeVioApiClient(AppSession session) : this(session.ApiBaseUri)
    {
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", session.AccessToken);
        _accessTokenExpiresAt = session.ExpiresAt;
    }

    /// <summary>
    /// Signs in and then fetches the user's SIP extension in one step. It returns the session for
    /// later reuse and a SIP account that has passed local validation. It throws ApiException at
    /// the first step that fails.
    /// </summary>
    public async Task<(AppSession Session, SipAccount Account)> LoginAndGetSipAccountAsync(
        string username,
        string password,
        CancellationToken cancellationToken)
    {
        using var loginResponse = await _http.PostAsJsonAsync(
            "/api/auth/login",
            new { username, password },
            JsonOptions,
            cancellationToken);

        // The 401 check comes before EnsureSuccessAsync, because that helper would report a 401 as
        // an expired session instead of bad credentials.
        if (loginResponse.StatusCode == HttpStatusCode.Unauthorized)
            throw new ApiException("The username or password is incorrect.");
        await EnsureSuccessAsync(loginResponse, "Login failed.", cancellationToken);

        var login = await loginResponse.Content.ReadFromJsonAsync<LoginDto>(JsonOptions, cancellationToken)
            ?? throw new ApiException("The server returned an invalid login response.");

        // The token and its expiry are installed on the shared client before the SIP request,
        // which needs the token; if that request fails, both stay set for later calls.
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", login.AccessToken);
        // Storing the expiry here means later EnsureAccessTokenAsync calls measure against the
        // freshly issued token rather than an older one.
        _accessTokenExpiresAt = login.ExpiresAt;
        using var sipResponse = await _http.GetAsync("/api/me/sip-account", cancellationToken);
        // A 404 from this endpoint is treated as "no extension assigned" rather than a general
        // failure.
        if (sipResponse.StatusCode == HttpStatusCode.NotFound)
            throw new ApiException("No active SIP extension is assigned to this user. Contact your administrator.");
        await EnsureSuccessAsync(sipResponse, "The assigned SIP extension could not be loaded.", cancellationToken);

        var sip = await sipResponse.Content.ReadFromJsonAsync<SipDto>(JsonOptions, cancellationToken)
            ?? throw new ApiException("The server returned an invalid SIP configuration.");

        // The session records BaseAddress, which is already trimmed to the authority. A client
        // rebuilt from this session therefore resolves paths exactly as this one does.
        var session = new AppSession(
            _http.BaseAddress,
            login.AccessToken,
            login.ExpiresAt,
            new AppUser(login.User.Id, login.User.Username, login.User.FullName, login.User.Role, login.User.UserGroup),
            new AppOrganization(login.Organization.Id, login.Organization.Code, login.Organization.Name));

        var account = new SipAccount
        {
            SipServer = sip.ServerHost,
            SipPort = sip.ServerPort,
            Transport = sip.Transport,
            Username = sip.Username,
            Password = sip.Password,
            DisplayName = sip.DisplayName,
            RegistrationExpirySeconds = sip.RegistrationExpirySeconds
        };
        // Any validation messages are joined with spaces into one exception, so the user sees
        // every problem at once and no account is returned.
        var errors = account.Validate();
        if (errors.Count > 0)
            throw new ApiException("The assigned SIP configuration is invalid: " + string.Join(" ", errors));

        return (session, account);
    }

    /// <summary>
    /// Unauthenticated call: it does not renew the token and simply returns the server's message
    /// text for display.
    /// </summary>
    public async Task<string> RequestPasswordResetCodeAsync(string username, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(
            "/api/auth/password-reset-request",
            new { username },
            JsonOptions,
            cancellationToken);
        await EnsureSuccessAsync(response, "A reset code could not be requested.", cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<ResetMessageDto>(JsonOptions, cancellationToken)
            ?? throw new ApiException("The server returned an invalid reset response.");
        return result.Message;
    }

    /// <summary>
    /// Sends the code and both password fields as given and returns the server's confirmation
    /// message. Any failure surfaces through EnsureSuccessAsync.
    /// </summary>
    public async Task<string> CompletePasswordResetAsync(
        string username,
        string code,
        string newPassword,
        string confirmPassword,
        CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(
            "/api/auth/password-reset-complete",
            new { username, code, newPassword, confirmPassword },
            JsonOptions,
            cancellationToken);
        await EnsureSuccessAsync(response, "The password could not be reset.", cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<ResetMessageDto>(JsonOptions, cancellationToken)
            ?? throw new ApiException("The server returned an invalid reset response.");
        return result.Message;
    }

    /// <summary>
    /// Reads support settings straight into the public model and does not check or renew the token
    /// first.
    /// </summary>
    public async Task<WhatsAppSupportConfiguration> GetWhatsAppSupportConfigurationAsync(
        CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync("/api/support", cancellationToken);
        await EnsureSuccessAsync(response, "Support settings could not be loaded.", cancellationToken);
        return await response.Content.ReadFromJsonAsync<WhatsAppSupportConfiguration>(JsonOptions, cancellationToken)
            ?? throw new ApiException("The server returned invalid support settings.");
    }

    /// <summary>
    /// Posts the registration form with optional phone and notes. Null values are serialized as
    /// JSON nulls rather than left out.
    /// </summary>
    public async Task<RegistrationResult> RegisterOrganizationAsync(
        string organizationName,
        string administratorName,
        string administratorEmail,
        string? phone,
        string? notes,
        CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(
            "/api/auth/register.php",
            new
            {
                organizationName,
                administratorName,
                administratorEmail,
                phone,
                notes
            },
            JsonOptions,
            cancellationToken);
        await EnsureSuccessAsync(response, "Registration could not be completed.", cancellationToken);
        return await response.Content.ReadFromJsonAsync<RegistrationResult>(JsonOptions, cancellationToken)
            ?? throw new ApiException("The server returned an invalid registration response.");
    }

    /// <summary>
    /// A null JSON body yields an empty list instead of an exception, unlike most calls here.
    /// </summary>
    public async Task<IReadOnlyList<DispositionOption>> GetDispositionsAsync(CancellationToken cancellationToken)
    {
        await EnsureAccessTokenAsync(cancellationToken);
        using var response = await _http.GetAsync("/api/dispositions", cancellationToken);
        await EnsureSuccessAsync(response, "Dispositions could not be loaded.", cancellationToken);
        return await response.Content
            .ReadFromJsonAsync<List<DispositionOption>>(JsonOptions, cancellationToken)
            ?? [];
    }

    public async Task<OrganizationDetails> GetOrganizationDetailsAsync(CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync("/api/me/organization", cancellationToken);
        await EnsureSuccessAsync(response, "Organization license details could not be loaded.", cancellationToken);
        return await response.Content.ReadFromJsonAsync<OrganizationDetails>(JsonOptions, cancellationToken)
            ?? throw new ApiException("The server returned invalid organization details.");
    }

    /// <summary>
    /// Builds the query from the paging values plus only the filters that are set. For example,
    /// page 2, pageSize 25 and search " 123 " with no other filters gives
    /// page=2&amp;pageSize=25&amp;search=123.
    /// </summary>
    public async Task<CallHistoryPage> GetCallHistoryAsync(
        int page,
        int pageSize,
        DateTime? from,
        DateTime? to,
        string? search,
        CancellationToken cancellationToken,
        string? direction = null,
        string? state = null,
        string? disposition = null)
    {
        await EnsureAccessTokenAsync(cancellationToken);
        var parameters = new List<string>
        {
            $"page={page}",
            $"pageSize={pageSize}"
        };
        // Dates are sent as yyyy-MM-dd, so any time of day in from or to is dropped.
        if (from.HasValue) parameters.Add("from=" + Uri.EscapeDataString(from.Value.ToString("yyyy-MM-dd")));
        if (to.HasValue) parameters.Add("to=" + Uri.EscapeDataString(to.Value.ToString("yyyy-MM-dd")));
        // The search text is trimmed before escaping, while direction, state and disposition are
        // escaped exactly as passed.
        if (!string.IsNullOrWhiteSpace(search)) parameters.Add("search=" + Uri.EscapeDataString(search.Trim()));
        if (!string.IsNullOrWhiteSpace(direction)) parameters.Add("direction=" + Uri.EscapeDataString(direction));
        if (!string.IsNullOrWhiteSpace(state)) parameters.Add("state=" + Uri.EscapeDataString(state));
        if (!string.IsNullOrWhiteSpace(disposition)) parameters.Add("disposition=" + Uri.EscapeDataString(disposition));

        using var response = await _http.GetAsync("/api/me/calls.php?" + string.Join("&", parameters), cancellationToken);
        await EnsureSuccessAsync(response, "Call history could not be loaded.", cancellationToken);
        return await response.Content.ReadFromJsonAsync<CallHistoryPage>(JsonOptions, cancellationToken)
            ?? throw new ApiException("The server returned an invalid call-history response.");
    }

    /// <summary>
    /// Registers the start of a call under a caller-chosen id. Later event and disposition posts
    /// refer to the call by that id.
    /// </summary>
    public async Task CreateCallAsync(
        Guid callId,
        string direction,
        string remoteNumber,
        DateTimeOffset startedAt,
        CancellationToken cancellationToken)
    {
        await EnsureAccessTokenAsync(cancellationToken);
        // Property names are written in snake_case inside the anonymous object. device_name is
        // always sent as null.
        using var response = await _http.PostAsJsonAsync("/api/calls/create.php", new
        {
            call_id = callId,
            direction,
            remote_number = remoteNumber,
            started_at = startedAt,
            device_name = (string?)null
        }, JsonOptions, cancellationToken);
        await EnsureSuccessAsync(response, "The call report could not be started.", cancellationToken);
    }

    public async Task SendCallEventAsync(
        Guid callId,
        string eventType,
        DateTimeOffset occurredAt,
        CancellationToken cancellationToken)
    {
        await EnsureAccessTokenAsync(cancellationToken);
        // The :D format puts the call id in the query as 36 hyphenated characters. Each event body
        // gets its own newly generated id.
        using var response = await _http.PostAsJsonAsync($"/api/calls/events.php?call_id={callId:D}", new
        {
            id = Guid.NewGuid(),
            event_type = eventType,
            occurred_at = occurredAt,
            sip_code = (int?)null,
            payload = (string?)null
        }, JsonOptions, cancellationToken);
        await EnsureSuccessAsync(response, "Call activity could not be reported.", cancellationToken);
    }

    public async Task SubmitDispositionAsync(
        Guid callId,
        string code,
        string? note,
        DateTimeOffset disposedAt,
        CancellationToken cancellationToken)
    {
        await EnsureAccessTokenAsync(cancellationToken);
        // A null or whitespace-only note is sent as null; any other note is sent trimmed.
        using var response = await _http.PostAsJsonAsync($"/api/calls/disposition.php?call_id={callId:D}", new
        {
            code,
            note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            disposed_at = disposedAt
        }, JsonOptions, cancellationToken);
        await EnsureSuccessAsync(response, "The disposition could not be saved.", cancellationToken);
    }

    /// <summary>
    /// This stays at its default, the minimum value, when the client is built from a bare address.
    /// In that case the first EnsureAccessTokenAsync call always attempts renewal.
    /// </summary>
    private DateTimeOffset _accessTokenExpiresAt;
    private readonly LoginCredentialService _credentialService = new();
    /// <summary>
    /// A count of one lets only one renewal run at a time. Other callers wait and then see the
    /// renewed expiry.
    /// </summary>
    private readonly SemaphoreSlim _authenticationGate = new(1, 1);

    /// <summary>
    /// Returns immediately while the token has more than five minutes left. If the token expires in
    /// three minutes, it signs in again with saved credentials and replaces the header and expiry.
    /// If ten minutes remain, nothing happens.
    /// </summary>
    private async Task EnsureAccessTokenAsync(CancellationToken cancellationToken)
    {
        if (_accessTokenExpiresAt > DateTimeOffset.UtcNow.AddMinutes(5)) return;

        await _authenticationGate.WaitAsync(cancellationToken);
        try
        {
            // Checked again after acquiring the gate, because a caller that waited here may find
            // another caller has just renewed the token.
            if (_accessTokenExpiresAt > DateTimeOffset.UtcNow.AddMinutes(5)) return;
            // With no saved credentials, renewal is impossible and the user is told to sign in
            // again.
            var credentials = _credentialService.Load();
            if (credentials is null)
                throw new ApiException("Your login session cannot be renewed automatically. Please log out and sign in again.");

            using var response = await _http.PostAsJsonAsync(
                "/api/auth/login",
                new
                {
                    username = credentials.Value.Username,
                    password = credentials.Value.Password
                },
                JsonOptions,
                cancellationToken);
            // A 401 here means the saved credentials were rejected. It is reported before the
            // generic expired-session message can apply.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new ApiException("Automatic sign-in failed because the saved credentials are no longer valid. Please log out and sign in again.");
            await EnsureSuccessAsync(response, "The login session could not be renewed.", cancellationToken);

            var login = await response.Content.ReadFromJsonAsync<LoginDto>(JsonOptions, cancellationToken)
                ?? throw new ApiException("The server returned an invalid session-renewal response.");
            // The new header and expiry apply to every later request on the shared client.
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", login.AccessToken);
            _accessTokenExpiresAt = login.ExpiresAt;
        }
        finally
        {
            // Released in finally so a failed or cancelled renewal does not block later callers
            // forever.
            _authenticationGate.Release();
        }
    }

    /// <summary>
    /// Loads the mobile-calling settings, renewing the token first if needed.
    /// </summary>
    public async Task<MobileCallConfiguration> GetMobileConfigurationAsync(CancellationToken cancellationToken)
    {
        await EnsureAccessTokenAsync(cancellationToken);
        using var response = await _http.GetAsync("/api/calls/mobile.php", cancellationToken);
        await EnsureSuccessAsync(response, "Mobile calling settings could not be loaded.", cancellationToken);
        return await response.Content.ReadFromJsonAsync<MobileCallConfiguration>(JsonOptions, cancellationToken)
            ?? throw new ApiException("Invalid mobile calling settings.");
    }

    /// <summary>
    /// Without the call_id query parameter, the same endpoint returns the configuration instead of
    /// one call's status.
    /// </summary>
    public async Task<MobileCallStatus> GetMobileCallAsync(Guid callId, CancellationToken cancellationToken)
    {
        await EnsureAccessTokenAsync(cancellationToken);
        using var response = await _http.GetAsync($"/api/calls/mobile.php?call_id={callId:D}", cancellationToken);
        await EnsureSuccessAsync(response, "Mobile call status could not be loaded.", cancellationToken);
        return await response.Content.ReadFromJsonAsync<MobileCallStatus>(JsonOptions, cancellationToken)
            ?? throw new ApiException("Invalid mobile call status.");
    }

    /// <summary>
    /// Posts an action for one mobile call. The number and the optional session id are sent as JSON
    /// nulls when absent, and the updated call status is returned.
    /// </summary>
    public async Task<MobileCallStatus> SendMobileCallAsync(
        Guid callId,
        string action,
        string? number,
        CancellationToken cancellationToken,
        Guid? sessionId = null)
    {
        await EnsureAccessTokenAsync(cancellationToken);
        using var response = await _http.PostAsJsonAsync("/api/calls/mobile.php", new
        {
            call_id = callId,
            action,
            number,
            session_id = sessionId
        }, JsonOptions, cancellationToken);
        await EnsureSuccessAsync(response, "The mobile call request failed.", cancellationToken);
        return await response.Content.ReadFromJsonAsync<MobileCallStatus>(JsonOptions, cancellationToken)
            ?? throw new ApiException("Invalid mobile call response.");
    }

    /// <summary>
    /// Posts an action for a mobile session and returns the session status the server reports.
    /// </summary>
    public async Task<MobileSessionStatus> SendMobileSessionAsync(
        Guid sessionId,
        string action,
        CancellationToken cancellationToken)
    {
        await EnsureAccessTokenAsync(cancellationToken);
        using var response = await _http.PostAsJsonAsync("/api/calls/mobile-session.php", new
        {
            session_id = sessionId,
            action
        }, JsonOptions, cancellationToken);
        await EnsureSuccessAsync(response, "The mobile connection request failed.", cancellationToken);
        return await response.Content.ReadFromJsonAsync<MobileSessionStatus>(JsonOptions, cancellationToken)
            ?? throw new ApiException("Invalid mobile session response.");
    }

    /// <summary>
    /// Turns any non-success response into ApiException. A 401 always gets the expired-session
    /// message. Otherwise a JSON Message, or else Title, from the body is used. Failing both, the
    /// fallback plus the status code is used, so a 500 with a plain-text body during login reads
    /// "Login failed. Server returned 500."
    /// </summary>
    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        string fallback,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;

        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new ApiException("Your login session has expired. Close and reopen DorbeVio to sign in again.");

        string? message = null;
        try
        {
            // Only JsonException is caught, so a body that is not JSON falls back. Other read
            // failures, including cancellation, propagate to the caller.
            var problem = await response.Content.ReadFromJsonAsync<ProblemDto>(JsonOptions, cancellationToken);
            message = problem?.Message ?? problem?.Title;
        }
        catch (JsonException)
        {
            // Body was not JSON; use the fallback below.
        }
        throw new ApiException(
            string.IsNullOrWhiteSpace(message) ? $"{fallback} Server returned {(int)response.StatusCode}." : message,
            response.StatusCode);
    }

    /// <summary>
    /// Disposes the shared client and the renewal gate. The instance cannot make requests
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _authenticationGate.Dispose();
    }

    /// <summary>
    /// These records mirror the JSON response bodies and are filled through the Web serializer
    /// options. They never leave this class.
    /// </summary>
    private sealed record LoginDto(string AccessToken, DateTimeOffset ExpiresAt, UserDto User, OrganizationDto Organization);
    private sealed record UserDto(string Id, string Username, string FullName, string Role, string UserGroup);
    private sealed record OrganizationDto(string Id, string Code, string Name);
    private sealed record SipDto(
        string Id,
        string ServerHost,
        int ServerPort,
        string Transport,
        string Username,
        string Password,
        string DisplayName,
        int RegistrationExpirySeconds);
    /// <summary>
    /// Error body shape read by EnsureSuccessAsync. Message takes precedence over Title when both
    /// are present.
    /// </summary>
    private sealed record ProblemDto(string Title, string Message);
    private sealed record ResetMessageDto(string Message);
}
