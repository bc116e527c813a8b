using System.ComponentModel.DataAnnotations;

namespace SocialPosting.Api.Entities;

/// A post that actually reached a platform; metric snapshots reference these rows.
public class PublishedPost
{
    public Guid   Id        { get; set; } = Guid.NewGuid();
    public Guid   AccountId { get; set; }
    [MaxLength(32)]  public string Platform    { get; set; } = "";
    /// Provider's post/media id.
    [MaxLength(128)] public string ExternalId  { get; set; } = "";
    [MaxLength(512)] public string? ExternalUrl { get; set; }
    [MaxLength(16)]  public string PostType    { get; set; } = "single";
    [MaxLength(160)] public string CaptionSnippet { get; set; } = "";
    public DateTime PublishedAt { get; set; } = DateTime.UtcNow;
}
