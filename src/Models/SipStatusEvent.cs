/*
 * Registration and call states, combined with a message and an optional remote party into one
 * status snapshot.
 */
namespace SytaNo.Models;

public enum RegistrationState
{
    Unconfigured,
    Registering,
    Registered,
    Failed
}

public enum CallState
{
    Idle,
    Incoming,
    Calling,
    Ringing,
    Active,
    Held,
    Ended,
    Failed
}

public sealed record SipStatusEvent(
    RegistrationState Registration,
    CallState Call,
    string Message,
    string? RemoteParty = null);
