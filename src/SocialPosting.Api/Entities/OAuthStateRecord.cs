using System.ComponentModel.DataAnnotations;

namespace SocialPosting.Api.Entities;

/// State + PKCE verifier live server-side so the browser never sees them.
public class OAuthStateRecord
{
    [Key]
    [MaxLength(64)] public string State { get; set; } = "";
    [MaxLength(32)]  public string Platform { get; set; } = "";
    [MaxLength(256)] public string CodeVerifier { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
