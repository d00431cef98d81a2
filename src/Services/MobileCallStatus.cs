namespace SytaNo.Services;

/// <summary>Mirror-reported state for one active mobile-originated call.</summary>
public sealed record MobileCallStatus(
    Guid CallId,
    string RemoteNumber,
    string Extension,
    string Phase,
    string State,
    bool Terminal,
    bool CancelRequested,
    DateTimeOffset? AnsweredAt,
    bool WorkerReady,
    bool ReportCreated);
