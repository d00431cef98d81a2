/*
 * Immutable record holding an id, a status and a message as strings.
 */
namespace SytaNo.Services;

public sealed record RegistrationResult(string Id, string Status, string Message);
