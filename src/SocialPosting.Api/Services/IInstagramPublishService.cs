namespace SocialPosting.Api.Services;

/// <summary>
/// Two-step container-creation publish for Instagram (photo, carousel, reel).
/// 1) Create a container with the media URL — get back a container id.
/// 2) Poll for FINISHED status, then POST /media_publish with the container id.
/// For carousels: create N child containers with is_carousel_item=true, then a parent container
/// referencing their ids, then publish the parent.
///
/// Stories require a public video/image URL; we surface a friendly error when the request lacks one.
/// </summary>
public interface IInstagramPublishService
{
    Task<PublishResult> PublishAsync(
        Guid accountId,
        string? caption,
        IReadOnlyList<string> imageUrls,
        CancellationToken ct);

    Task<PublishResult> PublishReelAsync(
        Guid accountId,
        string? caption,
        string videoUrl,
        string? coverUrl,
        CancellationToken ct);

    Task<PublishResult> PublishStoryAsync(
        Guid accountId,
        string? imageUrl,
        string? videoUrl,
        CancellationToken ct);
}
