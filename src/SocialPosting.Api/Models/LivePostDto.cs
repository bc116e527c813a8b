/*
 * Immutable records for posts read live from a platform, their counts, a flagged list response and
 * edit input.
 */
using System.Collections.Generic;

namespace SocialPosting.Api.Models
{
    /// <summary>
    /// A post read live from the connected platform.
    /// </summary>
    public record LivePostDto(
        string? Id,
        string? Message,
        string? CreatedTime,
        string? FullPicture,
        string? PermalinkUrl,
        bool CreatedByApp,
        LivePostStatsDto Stats,
        string? MediaUrl = null,
        string? MediaType = null,
        string? Description = null,
        IEnumerable<string>? Tags = null,
        string? Category = null,
        string? Privacy = null);

    /// <summary>
    /// Supported and RequiresReconnect are independent flags, carried alongside Posts rather than
    /// replacing it.
    /// </summary>
    public record LivePostListDto(
        bool Supported,
        string Platform,
        bool RequiresReconnect,
        string? Error,
        IEnumerable<LivePostDto> Posts);

    /// <summary>
    /// Each count is nullable, so an unavailable figure stays distinct from zero.
    /// </summary>
    public record LivePostStatsDto(
        int? Likes,
        int? Comments,
        int? Shares,
        int? Views);

    /// <summary>
    /// Message and Title are required; tags, category and privacy default to null when omitted.
    /// </summary>
    public record EditLivePostDto(
        string Message,
        string Title,
        IEnumerable<string>? Tags = null,
        string? CategoryId = null,
        string? PrivacyStatus = null);
}
