namespace SytaNo.Models;

/// <summary>
/// RetryPromptAllowed false lets a failed or informational result stay silent in the UI.
/// </summary>
public sealed record CallResult(bool Success, string Message = "", bool RetryPromptAllowed = true);
