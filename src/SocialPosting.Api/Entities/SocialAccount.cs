/*
 * Records a connected social account: which platform and provider user it belongs to, display
 * details, token strings, granted permissions and status.
 */
using System.ComponentModel.DataAnnotations;

namespace SocialPosting.Api.Entities;

public class SocialAccount
{
    public Guid Id { get; set; } = Guid.NewGuid();

    [MaxLength(32)]  public string Platform { get; set; } = "";
    /// <summary>
    /// Together with Platform this forms a unique index in AppDbContext, so one provider user maps
    /// to at most one row per platform.
    /// </summary>
    [MaxLength(128)] public string ProviderUserId { get; set; } = "";
    [MaxLength(128)] public string DisplayName { get; set; } = "";
    [MaxLength(64)] public string Handle { get; set; } = "";

    public string? AvatarUrl { get; set; }

    /// <summary>Protected access token.</summary>
    public string AccessTokenCipher { get; set; } = "";

    /// <summary>Protected refresh token, where the provider offers one.</summary>
    public string? RefreshTokenCipher { get; set; }

    /// <summary>
    /// Null when no token expiry is stored.
    /// </summary>
    public DateTime? TokenExpiresAt { get; set; }

    /// <summary>Comma-separated scopes / capabilities granted on connect.</summary>
    [MaxLength(512)] public string Permissions { get; set; } = "";

    /// <summary>
    /// New accounts start as "active". Any other status value must fit in 16 characters.
    /// </summary>
    [MaxLength(16)] public string Status { get; set; } = "active";

    public DateTime ConnectedAt { get; set; } = DateTime.UtcNow;
}
