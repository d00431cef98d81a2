/*
 * Immutable records holding one page of call history entries together with the page number, page
 * size and totals.
 */
using System.Text.Json;

namespace SytaNo.Services;

public sealed record CallHistoryPage(IReadOnlyList<CallHistoryRecord> Items,int Page,int PageSize,int TotalItems,int TotalPages);
/// <summary>
/// EndedAt is nullable, unlike StartedAt.
/// </summary>
public sealed record CallHistoryRecord(
    Guid CallId,string FullName,string Extension,string Direction,string RemoteNumber,string State,
    DateTimeOffset StartedAt,DateTimeOffset? EndedAt,int DurationSeconds,int TalkSeconds,string Disposition,string Note);
