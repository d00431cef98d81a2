/*
 * Immutable records pairing an organization's id, code and name with its license summary, where
 * end date, remaining days and user cap are nullable.
 */
using System;

namespace SytaNo.Services;

public sealed record OrganizationDetails(OrganizationSummary Organization, LicenseSummary License);

public sealed record OrganizationSummary(string Id, string Code, string Name);

public sealed record LicenseSummary(
    string PlanCode,
    string PlanName,
    string Status,
    DateTimeOffset StartsAt,
    DateTimeOffset? EndsAt,
    int? RemainingDays,
    string BillingPeriod,
    int? MaxUsers,
    int ActiveUsers,
    bool AccessAllowed);
