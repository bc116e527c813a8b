namespace SocialPosting.Api.Services;

/// <summary>
/// Upload a video to the user's own YouTube channel using a resumable session.
/// Caller supplies the title (we cap at 100 chars), description (caption + hashtags),
/// and the hosted video URL — we fetch the bytes once and stream them through the resumable protocol.
/// </summary>
public interface IYouTubePublishService
{
    Task<PublishResult> PublishVideoAsync(
        Guid accountId,
        string fallbackTitle,
        string fallbackDescription,
        string videoUrl,
        bool isShort,
        YouTubeUploadMeta? meta,
        CancellationToken ct);
}
