/*
 * Immutable record whose ToString returns DisplayName instead of listing every member.
 */
namespace SytaNo.Services;

public sealed record DispositionOption(string Code, string DisplayName, string Description, bool RequiresNote)
{
    public override string ToString() => DisplayName;
}
