/*
 * Checks and filters dial strings, which may hold only the digits 0–9, '+', '#' and '*'. Null or
 * empty text is invalid and sanitizes to an empty string.
 */
using System.Linq;

namespace SytaNo;

public static class DialInput
{
    private static bool IsDialCharacter(char character)
    {
        return character is >= '0' and <= '9' or '+' or '#' or '*';
    }

    public static bool IsValid(string? text)
    {
        return !string.IsNullOrEmpty(text) && text.All(IsDialCharacter);
    }

    public static string Sanitize(string? text)
    {
        // Sanitize drops every other character, so "+1 (555)" becomes "+1555".
        return string.IsNullOrEmpty(text)
            ? string.Empty
            : new string(text.Where(IsDialCharacter).ToArray());
    }
}
