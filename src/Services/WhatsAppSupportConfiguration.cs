/*
 * Immutable record holding an enabled flag and a number stored as text.
 */
namespace SytaNo.Services;

public sealed record WhatsAppSupportConfiguration(bool Enabled, string Number);
