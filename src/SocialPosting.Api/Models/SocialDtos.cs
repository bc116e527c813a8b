/*
 * Immutable records: one describes a connected social account, the other pairs an authorization
 * URL with its state.
 */
namespace SocialPosting.Api.Models;

/// <summary>
/// Both timestamps are plain strings, not DateTime values.
/// </summary>
public record SocialAccountDto(
    Guid Id,
    string Platform,
    string DisplayName,
    string? Handle,
    string? AvatarUrl,
    string ConnectedAt,
    string? TokenExpiresAt,
    IEnumerable<string> Permissions,
    string Status);

public record AuthorizeUrlDto(string Url, string State);
