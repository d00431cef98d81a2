/*
 * Records describing mobile call settings for an extension, optionally nesting a session status.
 */
using SytaNo.Models;

namespace SytaNo.Services;

public sealed record MobileSessionStatus(
    Guid SessionId,
    string Extension,
    string State,
    bool Terminal,
    bool CloseRequested,
    bool LeaseValid,
    bool WorkerReady,
    string Message)
{
    /// <summary>
    /// True only for the exact, case-sensitive "CONNECTED" with a valid lease and ready worker; a
    /// requested close makes it false.
    /// </summary>
    public bool CanDial => State == "CONNECTED" && !Terminal && !CloseRequested && LeaseValid && WorkerReady;
}

public sealed record MobileCallConfiguration(
    bool Enabled,
    string Extension,
    bool WorkerReady,
    MobileCallStatus Call,
    bool Persistent = false,
    MobileSessionStatus? Session = null);
