/*
 * Records for a user, an organization, and a session that binds both to an API base, token and
 * expiry.
 */
namespace SytaNo.Models;

public sealed record AppUser(string Id, string Username, string FullName, string Role, string UserGroup);

public sealed record AppOrganization(string Id, string Code, string Name);

public sealed record AppSession(Uri ApiBaseUri, string AccessToken, DateTimeOffset ExpiresAt, AppUser User, AppOrganization Organization);
