// Stand-in for the DorbeVio HTTPS API that src/Services/DorbeVioApiClient.cs and AppUpdateService.cs
// call, which can't be had here. The organization, users, call results and support setting come
// from seed.json beside this file; tokens, reset codes, registrations, call reports and mobile
// calls live in memory. Mobile calls stand in for the Asterisk worker and the agent's Android phone:
// each status request moves a call one step on.
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;

namespace DorbeVioServer;

public static class StubServer
{
    /// <summary>
    /// Builds the stand-in over HTTPS with the certificate that stubs/make-cert.sh makes. configure
    /// runs before the app is built (the tests add a log reader there).
    /// </summary>
    public static WebApplication Create(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        var directory = typeof(StubServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(attribute => attribute.Key == "ProjectDirectory").Value!;
        var certificates = Path.Combine(directory, "..", "certs");
        var certificateFile = Path.Combine(certificates, "localhost.crt");
        if (!File.Exists(certificateFile))
            throw new FileNotFoundException("Run stubs/make-cert.sh first: it makes and trusts the stand-in's certificate.", certificateFile);
        var certificate = X509Certificate2.CreateFromPemFile(certificateFile, Path.Combine(certificates, "localhost.key"));

        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        configure?.Invoke(builder);
        var app = builder.Build();
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(directory, "seed.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        new StubApi(seed, directory, app.Logger).Map(app);
        return app;
    }
}

sealed class StubApi(Seed seed, string directory, ILogger logger)
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(8);
    private static readonly TimeSpan MobileLease = TimeSpan.FromSeconds(30);
    private readonly object _sync = new();
    private readonly Dictionary<string, (User User, DateTimeOffset ExpiresAt)> _tokens = [];
    private readonly Dictionary<string, (string Code, DateTimeOffset ExpiresAt)> _resetCodes = [];
    private readonly List<(string Id, RegistrationRequest Request)> _registrations = [];
    private readonly Dictionary<Guid, CallReport> _calls = [];
    private readonly Dictionary<Guid, MobileCall> _mobileCalls = [];
    private readonly Dictionary<Guid, MobileSession> _sessions = [];

    public void Map(WebApplication app)
    {
        app.MapPost("/api/auth/login", (LoginRequest body) => Locked(() =>
        {
            var user = FindUser(body.Username);
            if (user is null || user.Password != body.Password)
                return Error(StatusCodes.Status401Unauthorized, "The username or password is incorrect.");
            if (!License().AccessAllowed)
                return Error(StatusCodes.Status403Forbidden, "Your organization's licence does not allow access. Contact your administrator.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            var expiresAt = DateTimeOffset.UtcNow.Add(TokenLifetime);
            _tokens[token] = (user, expiresAt);
            var organization = seed.Organization;
            return Results.Ok(new
            {
                accessToken = token,
                expiresAt,
                user = new { user.Id, user.Username, user.FullName, user.Role, user.UserGroup },
                organization = new { organization.Id, organization.Code, organization.Name }
            });
        }));

        app.MapGet("/api/me/sip-account", (HttpContext http) => Authorized(http, user =>
            user.Sip is null ? Error(StatusCodes.Status404NotFound, "No SIP account is assigned to this user.") : Results.Ok(user.Sip)));

        app.MapPost("/api/auth/password-reset-request", (ResetRequest body) => Locked(() =>
        {
            // The same answer whether or not the user exists; the log stands in for the e-mail.
            if (FindUser(body.Username) is { } user)
            {
                var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                _resetCodes[user.Id] = (code, DateTimeOffset.UtcNow.AddMinutes(15));
                logger.LogInformation("Password reset code for {Username}: {Code}", user.Username, code);
            }
            return Results.Ok(new { message = "If the account exists, a reset code has been sent to its e-mail address." });
        }));

        app.MapPost("/api/auth/password-reset-complete", (ResetCompletion body) => Locked(() =>
        {
            var user = FindUser(body.Username);
            if (user is null || !_resetCodes.TryGetValue(user.Id, out var reset)
                || reset.Code != body.Code?.Trim() || reset.ExpiresAt < DateTimeOffset.UtcNow)
                return Error(StatusCodes.Status400BadRequest, "The reset code is invalid or has expired.");
            if (body.NewPassword != body.ConfirmPassword)
                return Error(StatusCodes.Status400BadRequest, "The new password and its confirmation do not match.");
            if ((body.NewPassword?.Length ?? 0) < 8)
                return Error(StatusCodes.Status400BadRequest, "The new password must be at least 8 characters long.");
            user.Password = body.NewPassword!;
            _resetCodes.Remove(user.Id);
            return Results.Ok(new { message = "Your password has been reset. Sign in with the new password." });
        }));

        app.MapPost("/api/auth/register.php", (RegistrationRequest body) =>
        {
            if (IsBlank(body.OrganizationName) || IsBlank(body.AdministratorName) || IsBlank(body.AdministratorEmail))
                return Error(StatusCodes.Status400BadRequest, "Organization name, administrator name and administrator e-mail are required.");
            if (!Regex.IsMatch(body.AdministratorEmail!.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                return Error(StatusCodes.Status400BadRequest, "Enter a valid administrator e-mail address.");
            return Locked(() =>
            {
                var id = $"REG-{_registrations.Count + 1:D4}";
                _registrations.Add((id, body));
                return Results.Ok(new { id, status = "PENDING", message = $"{body.OrganizationName!.Trim()} is registered and awaits approval." });
            });
        });

        app.MapGet("/api/support", () => Results.Ok(seed.Support));

        app.MapGet("/api/dispositions", (HttpContext http) => Authorized(http, _ => Results.Ok(seed.Dispositions)));

        app.MapGet("/api/me/organization", (HttpContext http) => Authorized(http, _ => Results.Ok(new
        {
            organization = new { seed.Organization.Id, seed.Organization.Code, seed.Organization.Name },
            license = License()
        })));

        app.MapPost("/api/calls/create.php", (HttpContext http, CreateCallRequest body) => Authorized(http, user =>
        {
            if (body.CallId == Guid.Empty || body.Direction is not ("INBOUND" or "OUTBOUND") || IsBlank(body.RemoteNumber))
                return Error(StatusCodes.Status400BadRequest, "A call needs an id, a direction (INBOUND or OUTBOUND) and a number.");
            if (_calls.ContainsKey(body.CallId))
                return Error(StatusCodes.Status409Conflict, "That call has already been reported.");
            _calls[body.CallId] = new CallReport(body.CallId, user, body.Direction, body.RemoteNumber!.Trim(), body.StartedAt ?? DateTimeOffset.UtcNow);
            return Results.Ok(new { callId = body.CallId, state = "INITIATED" });
        }));

        app.MapPost("/api/calls/events.php", (HttpContext http, [FromQuery(Name = "call_id")] Guid callId, CallEventRequest body) => Authorized(http, user =>
        {
            if (!_calls.TryGetValue(callId, out var call) || call.User != user)
                return Error(StatusCodes.Status404NotFound, "The call was not found.");
            if (call.EndedAt is not null)
                return Error(StatusCodes.Status409Conflict, "The call has already ended.");
            var occurredAt = body.OccurredAt ?? DateTimeOffset.UtcNow;
            switch (body.EventType)
            {
                case "RINGING" or "HELD" or "RESUMED":
                    break;
                case "ANSWERED":
                    call.AnsweredAt ??= occurredAt;
                    break;
                case "ENDED" or "FAILED" or "REJECTED" or "CANCELLED" or "MISSED":
                    call.EndedAt = occurredAt;
                    break;
                default:
                    return Error(StatusCodes.Status400BadRequest, "Unknown call event.");
            }
            call.State = body.EventType!;
            return Results.Ok(new { callId, state = call.State });
        }));

        app.MapPost("/api/calls/disposition.php", (HttpContext http, [FromQuery(Name = "call_id")] Guid callId, DispositionRequest body) => Authorized(http, user =>
        {
            if (!_calls.TryGetValue(callId, out var call) || call.User != user)
                return Error(StatusCodes.Status404NotFound, "The call was not found.");
            var option = seed.Dispositions.FirstOrDefault(disposition => disposition.Code == body.Code);
            if (option is null)
                return Error(StatusCodes.Status400BadRequest, "Unknown call result.");
            if (option.RequiresNote && IsBlank(body.Note))
                return Error(StatusCodes.Status400BadRequest, $"A note is required for \"{option.DisplayName}\".");
            call.Disposition = option;
            call.Note = body.Note?.Trim();
            return Results.Ok(new { callId, disposition = option.Code });
        }));

        app.MapGet("/api/me/calls.php", (HttpContext http, int? page, int? pageSize, DateOnly? from, DateOnly? to,
            string? search, string? direction, string? state, string? disposition) => Authorized(http, user =>
        {
            var now = DateTimeOffset.UtcNow;
            var calls = _calls.Values.Where(call => call.User == user
                    && (from is null || DateOnly.FromDateTime(call.StartedAt.LocalDateTime) >= from)
                    && (to is null || DateOnly.FromDateTime(call.StartedAt.LocalDateTime) <= to)
                    && (IsBlank(direction) || call.Direction.Equals(direction, StringComparison.OrdinalIgnoreCase))
                    && (IsBlank(state) || call.State.Equals(state, StringComparison.OrdinalIgnoreCase))
                    && (IsBlank(disposition) || disposition.Equals(call.Disposition?.Code, StringComparison.OrdinalIgnoreCase)
                        || disposition.Equals(call.Disposition?.DisplayName, StringComparison.OrdinalIgnoreCase))
                    && (IsBlank(search) || new[] { call.RemoteNumber, user.FullName, user.Extension, call.Note ?? "" }
                        .Any(text => text.Contains(search, StringComparison.OrdinalIgnoreCase))))
                .OrderByDescending(call => call.StartedAt)
                .ToList();
            var size = Math.Clamp(pageSize ?? 50, 1, 200);
            var totalPages = Math.Max(1, (calls.Count + size - 1) / size);
            var current = Math.Clamp(page ?? 1, 1, totalPages);
            return Results.Ok(new
            {
                items = calls.Skip((current - 1) * size).Take(size).Select(call => call.ToHistory(now)),
                page = current,
                pageSize = size,
                totalItems = calls.Count,
                totalPages
            });
        }));

        app.MapGet("/api/calls/mobile.php", (HttpContext http, [FromQuery(Name = "call_id")] Guid? callId) => Authorized(http, user =>
        {
            if (callId is null)
                return Results.Ok(new
                {
                    enabled = user.MobileExtension is not null,
                    extension = user.MobileExtension ?? "",
                    workerReady = seed.MobileWorkerReady,
                    call = _mobileCalls.Values.FirstOrDefault(call => call.User == user && !call.Terminal)?.Status(seed.MobileWorkerReady),
                    persistent = user.PersistentMobile,
                    session = OpenSession(user)?.Status(seed.MobileWorkerReady)
                });
            if (!_mobileCalls.TryGetValue(callId.Value, out var mobileCall) || mobileCall.User != user)
                return Error(StatusCodes.Status404NotFound, "The mobile call was not found.");
            mobileCall.Advance(DateTimeOffset.UtcNow);
            return Results.Ok(mobileCall.Status(seed.MobileWorkerReady));
        }));

        app.MapPost("/api/calls/mobile.php", (HttpContext http, MobileCallRequest body) => Authorized(http, user =>
        {
            var now = DateTimeOffset.UtcNow;
            if (body.Action == "hangup")
            {
                if (!_mobileCalls.TryGetValue(body.CallId, out var live) || live.User != user)
                    return Error(StatusCodes.Status404NotFound, "The mobile call was not found.");
                live.End(now);
                return Results.Ok(live.Status(seed.MobileWorkerReady));
            }
            if (body.Action != "dial")
                return Error(StatusCodes.Status400BadRequest, "Unknown mobile call action.");
            if (user.MobileExtension is null)
                return Error(StatusCodes.Status400BadRequest, "No Android extension is assigned to this user.");
            if (!seed.MobileWorkerReady)
                return Error(StatusCodes.Status503ServiceUnavailable, "The mobile calling service is offline.");
            if (IsBlank(body.Number) || body.CallId == Guid.Empty || _calls.ContainsKey(body.CallId))
                return Error(StatusCodes.Status400BadRequest, "A mobile call needs a new call id and a number.");
            if (_mobileCalls.Values.Any(call => call.User == user && !call.Terminal))
                return Error(StatusCodes.Status409Conflict, "Another mobile call is still in progress. Hang it up first.");
            var connected = OpenSession(user) is { State: "CONNECTED" } session && session.LeaseUntil > now;
            if (user.PersistentMobile && !connected)
                return Error(StatusCodes.Status409Conflict, "Connect Android and answer it once before dialling customers.");
            var report = _calls[body.CallId] = new CallReport(body.CallId, user, "OUTBOUND", body.Number!.Trim(), now);
            var mobileCall = _mobileCalls[body.CallId] = new MobileCall(user, report, connected);
            return Results.Ok(mobileCall.Status(seed.MobileWorkerReady));
        }));

        app.MapPost("/api/calls/mobile-session.php", (HttpContext http, MobileSessionRequest body) => Authorized(http, user =>
        {
            var now = DateTimeOffset.UtcNow;
            _sessions.TryGetValue(body.SessionId, out var session);
            if (session is not null && session.User != user || session is null && body.Action != "connect")
                return Error(StatusCodes.Status404NotFound, "The mobile session was not found.");
            switch (body.Action)
            {
                case "connect" when session is null:
                    if (user.MobileExtension is null)
                        return Error(StatusCodes.Status400BadRequest, "No Android extension is assigned to this user.");
                    if (OpenSession(user) is not null)
                        return Error(StatusCodes.Status409Conflict, "Another mobile session is open. Disconnect it first.");
                    session = _sessions[body.SessionId] = new MobileSession(body.SessionId, user) { LeaseUntil = now + MobileLease };
                    break;
                case "connect":
                    break;
                case "heartbeat" when !session!.Terminal:
                    // The first heartbeat stands for the agent answering Android once.
                    session.State = "CONNECTED";
                    session.LeaseUntil = now + MobileLease;
                    break;
                case "heartbeat":
                    break;
                case "disconnect":
                    session!.Disconnect(now);
                    foreach (var call in _mobileCalls.Values.Where(call => call.User == user && !call.Terminal))
                        call.End(now);
                    break;
                default:
                    return Error(StatusCodes.Status400BadRequest, "Unknown mobile session action.");
            }
            return Results.Ok(session.Status(seed.MobileWorkerReady));
        }));

        app.MapGet("/api/app-update.php", (HttpContext http) =>
        {
            if (seed.Update is not { } update)
                return Results.NoContent();
            var installer = Path.Combine(directory, update.InstallerFile);
            return Results.Ok(new
            {
                version = update.Version,
                installerUrl = $"{http.Request.Scheme}://{http.Request.Host}/downloads/{Uri.EscapeDataString(Path.GetFileName(installer))}",
                sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installer))),
                releaseNotes = update.ReleaseNotes
            });
        });

        app.MapGet("/downloads/{name}", (string name) => seed.Update is { } update && name == Path.GetFileName(update.InstallerFile)
            ? Results.File(Path.Combine(directory, update.InstallerFile), "application/octet-stream")
            : Results.NotFound());
    }

    private IResult Locked(Func<IResult> handler)
    {
        lock (_sync) return handler();
    }

    /// <summary>Runs the handler for the token's user, or answers 401 without a live token.</summary>
    private IResult Authorized(HttpContext http, Func<User, IResult> handler)
    {
        var header = http.Request.Headers.Authorization.ToString();
        lock (_sync)
        {
            if (header.StartsWith("Bearer ", StringComparison.Ordinal) && _tokens.TryGetValue(header[7..], out var token)
                && token.ExpiresAt > DateTimeOffset.UtcNow)
                return handler(token.User);
        }
        return Error(StatusCodes.Status401Unauthorized, "The session is missing or has expired. Sign in again.");
    }

    private User? FindUser(string? username) =>
        seed.Users.FirstOrDefault(user => user.Username.Equals(username?.Trim(), StringComparison.OrdinalIgnoreCase));

    private MobileSession? OpenSession(User user) =>
        _sessions.Values.FirstOrDefault(session => session.User == user && !session.Terminal);

    /// <summary>Remaining days, active users and access are worked out from the seed and today's date.</summary>
    private LicenseSummary License()
    {
        var license = seed.Organization.License;
        var now = DateTimeOffset.UtcNow;
        int? remainingDays = license.EndsAt is { } endsAt ? Math.Max(0, (endsAt.UtcDateTime.Date - now.UtcDateTime.Date).Days) : null;
        var activeUsers = seed.Users.Count;
        var accessAllowed = license.Status == "ACTIVE" && license.StartsAt <= now && (license.EndsAt is null || now <= license.EndsAt)
            && (license.MaxUsers is null || activeUsers <= license.MaxUsers);
        return new LicenseSummary(license.PlanCode, license.PlanName, license.Status, license.StartsAt, license.EndsAt,
            remainingDays, license.BillingPeriod, license.MaxUsers, activeUsers, accessAllowed);
    }

    private static bool IsBlank([System.Diagnostics.CodeAnalysis.NotNullWhen(false)] string? text) => string.IsNullOrWhiteSpace(text);

    private static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
}

sealed record Seed(Organization Organization, List<User> Users, List<Disposition> Dispositions, Support Support,
    bool MobileWorkerReady, Update? Update);
sealed record Organization(string Id, string Code, string Name, License License);
sealed record License(string PlanCode, string PlanName, string Status, DateTimeOffset StartsAt, DateTimeOffset? EndsAt,
    string BillingPeriod, int? MaxUsers);
sealed record LicenseSummary(string PlanCode, string PlanName, string Status, DateTimeOffset StartsAt, DateTimeOffset? EndsAt,
    int? RemainingDays, string BillingPeriod, int? MaxUsers, int ActiveUsers, bool AccessAllowed);
sealed record SipAccount(string Id, string ServerHost, int ServerPort, string Transport, string Username, string Password,
    string DisplayName, int RegistrationExpirySeconds);
sealed record Disposition(string Code, string DisplayName, string Description, bool RequiresNote);
sealed record Support(bool Enabled, string Number);
sealed record Update(string Version, string InstallerFile, string ReleaseNotes);

sealed class User
{
    public required string Id { get; init; }
    public required string Username { get; init; }
    public required string Password { get; set; }
    public required string FullName { get; init; }
    public required string Role { get; init; }
    public required string UserGroup { get; init; }
    public SipAccount? Sip { get; init; }
    public string? MobileExtension { get; init; }
    public bool PersistentMobile { get; init; }
    public string Extension => Sip?.Username ?? MobileExtension ?? "";
}

sealed record LoginRequest(string? Username, string? Password);
sealed record ResetRequest(string? Username);
sealed record ResetCompletion(string? Username, string? Code, string? NewPassword, string? ConfirmPassword);
sealed record RegistrationRequest(string? OrganizationName, string? AdministratorName, string? AdministratorEmail, string? Phone, string? Notes);
sealed record CreateCallRequest(
    [property: JsonPropertyName("call_id")] Guid CallId,
    string? Direction,
    [property: JsonPropertyName("remote_number")] string? RemoteNumber,
    [property: JsonPropertyName("started_at")] DateTimeOffset? StartedAt);
sealed record CallEventRequest(
    [property: JsonPropertyName("event_type")] string? EventType,
    [property: JsonPropertyName("occurred_at")] DateTimeOffset? OccurredAt);
sealed record DispositionRequest(string? Code, string? Note);
sealed record MobileCallRequest([property: JsonPropertyName("call_id")] Guid CallId, string? Action, string? Number);
sealed record MobileSessionRequest([property: JsonPropertyName("session_id")] Guid SessionId, string? Action);

sealed class CallReport(Guid callId, User user, string direction, string remoteNumber, DateTimeOffset startedAt)
{
    public Guid CallId { get; } = callId;
    public User User { get; } = user;
    public string Direction { get; } = direction;
    public string RemoteNumber { get; } = remoteNumber;
    public DateTimeOffset StartedAt { get; } = startedAt;
    public string State { get; set; } = "INITIATED";
    public DateTimeOffset? AnsweredAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public Disposition? Disposition { get; set; }
    public string? Note { get; set; }

    /// <summary>A call still going is measured up to now; talk time starts at the answer.</summary>
    public object ToHistory(DateTimeOffset now)
    {
        var end = EndedAt ?? now;
        return new
        {
            CallId, User.FullName, User.Extension, Direction, RemoteNumber, State, StartedAt, EndedAt,
            durationSeconds = (int)Math.Max(0, (end - StartedAt).TotalSeconds),
            talkSeconds = AnsweredAt is { } answeredAt ? (int)Math.Max(0, (end - answeredAt).TotalSeconds) : 0,
            disposition = Disposition?.DisplayName ?? "",
            note = Note ?? ""
        };
    }
}

/// <summary>
/// Without a connected Android session the phone rings and is answered first; then the customer
/// rings and answers. Each status request moves the call one step on.
/// </summary>
sealed class MobileCall(User user, CallReport report, bool sessionConnected)
{
    private readonly (string Phase, string State)[] _steps = sessionConnected
        ? [("CUSTOMER", "RINGING"), ("CUSTOMER", "ANSWERED")]
        : [("ANDROID", "RINGING"), ("ANDROID", "ANSWERED"), ("CUSTOMER", "RINGING"), ("CUSTOMER", "ANSWERED")];
    private int _step = -1;

    public User User { get; } = user;
    public bool Terminal { get; private set; }
    private string Phase => _step < 0 ? "WORKER" : _steps[_step].Phase;
    private string State => Terminal ? "ENDED" : _step < 0 ? "QUEUED" : _steps[_step].State;

    public void Advance(DateTimeOffset now)
    {
        if (Terminal || _step == _steps.Length - 1) return;
        _step++;
        if (_step == _steps.Length - 1)
        {
            report.AnsweredAt = now;
            report.State = "ANSWERED";
        }
    }

    public void End(DateTimeOffset now)
    {
        if (Terminal) return;
        Terminal = true;
        report.EndedAt = now;
        report.State = report.AnsweredAt is null ? "CANCELLED" : "ENDED";
    }

    public object Status(bool workerReady) => new
    {
        callId = report.CallId, remoteNumber = report.RemoteNumber, extension = User.MobileExtension ?? "",
        phase = Phase, state = State, terminal = Terminal, cancelRequested = false,
        answeredAt = report.AnsweredAt, workerReady, reportCreated = true
    };
}

sealed class MobileSession(Guid sessionId, User user)
{
    private string? _message;

    public User User { get; } = user;
    public string State { get; set; } = "RINGING";
    public bool Terminal { get; private set; }
    public DateTimeOffset LeaseUntil { get; set; }

    public void Disconnect(DateTimeOffset now)
    {
        if (Terminal) return;
        Terminal = true;
        State = "DISCONNECTED";
        LeaseUntil = now;
        _message = "Android disconnected. Click Connect mobile to reconnect.";
    }

    public object Status(bool workerReady) => new
    {
        sessionId, extension = User.MobileExtension ?? "", state = State, terminal = Terminal, closeRequested = false,
        leaseValid = LeaseUntil > DateTimeOffset.UtcNow, workerReady, message = _message
    };
}
