/*
 * Holds a saved post draft with owner, title, type, target platforms and the full post payload as
 * JSON.
 */
using System.ComponentModel.DataAnnotations;

namespace SocialPosting.Api.Entities;

/// One stored draft. PayloadJson is the post model serialized as-is.
public class PostDraft
{
    public Guid Id { get; set; } = Guid.NewGuid();

    [MaxLength(256)] public string OwnerEmail { get; set; } = "";
    [MaxLength(160)] public string Title { get; set; } = "";
    /// <summary>
    /// New drafts default to the "single" type.
    /// </summary>
    [MaxLength(16)]  public string Type { get; set; } = "single";
    [MaxLength(256)] public string Platforms { get; set; } = "";        // comma list

    /// <summary>
    /// Defaults to an empty JSON object rather than an empty string.
    /// </summary>
    public string PayloadJson { get; set; } = "{}";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
