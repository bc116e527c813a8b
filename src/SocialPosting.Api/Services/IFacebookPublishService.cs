using Microsoft.AspNetCore.Http;

namespace SocialPosting.Api.Services;

public interface IFacebookPublishService
{
    /// <summary>
    /// Publish a Page post with optional caption + 1–10 image URLs.
    /// Single image (1) → /{page}/photos. 2+ images → multi-photo post via /{page}/feed.
    /// </summary>
    Task<PublishResult> PublishAsync(
        Guid accountId,
        string caption,
        IReadOnlyList<IFormFile> media,
        IReadOnlyList<string> imageUrls,
        CancellationToken ct);

    /// <summary>Publish a single video. asReel=true uses /{page}/video_reels.</summary>
    Task<PublishResult> PublishVideoAsync(
        Guid accountId,
        string caption,
        string videoUrl,
        bool asReel,
        CancellationToken ct);

    /// <summary>
    /// Publish a Facebook Page Story. Pass exactly one of imageUrl/videoUrl.
    /// Image path: /photos?published=false → /stories with photo_id.
    /// Video path: /video_stories/start → upload_url → finish. Returns Success/Failed (no URL exposed).
    /// </summary>
    Task<PublishResult> PublishStoryAsync(
        Guid accountId,
        string? imageUrl,
        string? videoUrl,
        CancellationToken ct);
}
