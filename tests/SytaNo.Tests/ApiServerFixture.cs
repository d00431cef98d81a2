using System.Collections.Concurrent;
using DorbeVioServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using SytaNo.Models;
using SytaNo.Services;

namespace SytaNo.Tests;

/// <summary>
/// Starts the API stand-in on a free loopback port for the test run and reads its log, which
/// stands in for the reset e-mail.
/// </summary>
public sealed class ApiServerFixture : IAsyncLifetime
{
    private readonly ConcurrentQueue<string> _log = new();
    private WebApplication? _app;

    public Uri BaseUri { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The API client's credential store lives under the config folder: start with none saved.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        _app = StubServer.Create(["--urls", "https://127.0.0.1:0"], builder => builder.Logging.AddProvider(new LogReader(_log)));
        await _app.StartAsync();
        BaseUri = new Uri(_app.Urls.Single());
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    public string ResetCodeFor(string username) =>
        _log.Last(line => line.StartsWith($"Password reset code for {username}: ")).Split(": ")[1];

    public async Task<(AppSession Session, SipAccount Account)> SignInAsync(string username, string password)
    {
        using var api = new DorbeVioApiClient(BaseUri);
        return await api.LoginAndGetSipAccountAsync(username, password, CancellationToken.None);
    }

    private sealed class LogReader(ConcurrentQueue<string> lines) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => lines.Enqueue(formatter(state, exception));
        public void Dispose() { }
    }
}
