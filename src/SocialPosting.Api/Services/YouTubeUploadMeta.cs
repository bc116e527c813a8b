/*
 * Carries the metadata for one YouTube video upload, including an optional thumbnail and schedule.
 */
namespace SocialPosting.Api.Services;

public record YouTubeUploadMeta(
    string Title,
    string Description,
    IReadOnlyList<string> Tags,
    string CategoryId,
    string PrivacyStatus,
    bool? MadeForKids,
    string? ThumbnailUrl,
    DateTime? PublishAt);
