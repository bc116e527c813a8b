/*
 * Stores one Canva connection: the user's id and name, the token strings, the granted scopes and
 * timestamps.
 */
using System.ComponentModel.DataAnnotations;

namespace SocialPosting.Api.Entities;

/// Canva's grant is user-scoped, so one row per connecting Canva user.
public class CanvaConnection
{
    public Guid Id { get; set; } = Guid.NewGuid();

    [MaxLength(128)] public string CanvaUserId { get; set; } = "";
    [MaxLength(128)] public string DisplayName { get; set; } = "";

    public string AccessTokenCipher { get; set; } = "";
    public string? RefreshTokenCipher { get; set; }

    [MaxLength(512)] public string Scopes { get; set; } = "";

    /// <summary>
    /// Null when no access-token expiry is recorded.
    /// </summary>
    public DateTime? AccessTokenExpiresAt { get; set; }
    public DateTime ConnectedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Both timestamps default to UTC creation time. UpdatedAt changes only when a caller sets it.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
