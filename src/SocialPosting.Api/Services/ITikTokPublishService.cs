namespace SocialPosting.Api.Services;

/// <summary>
/// Publishes to TikTok using the v2 Content Posting API. Both modes return a publish_id;
/// the actual media ID arrives async via the publish/status/fetch endpoint.
/// </summary>
public interface ITikTokPublishService
{
    /// <summary>
    /// Pull the video at <paramref name="videoUrl"/> from our backend, push it to TikTok via FILE_UPLOAD, then publish.
    /// directPost=false (default) returns INBOX_SHARED — the video lands in the user's TikTok Creator Inbox
    /// for them to finish editing inside the TikTok app. directPost=true skips the inbox step and goes live
    /// immediately (TikTok requires the video_publish scope on the client for this).
    /// </summary>
    Task<PublishResult> PublishVideoAsync(
        Guid accountId,
        string caption,
        string videoUrl,
        bool directPost,
        CancellationToken ct);

    Task<PublishResult> PublishPhotosAsync(
        Guid accountId,
        string caption,
        IReadOnlyList<string> imageUrls,
        bool directPost,
        CancellationToken ct);
}
