/*
 * Immutable records for post summaries, keeping the publish time as a string and the thumbnail
 * optional.
 */
using System;
using System.Collections.Generic;

namespace SocialPosting.Api.Models
{
    public record AccountPostDto(
        Guid Id,
        string Platform,
        string ExternalId,
        string ExternalUrl,
        string PostType,
        string CaptionSnippet,
        string PublishedAt,
        string Status,
        string? ThumbnailUrl = null);

    /// <summary>
    /// Total is set independently, so it may differ from the Items count.
    /// </summary>
    public record AccountPostListDto(
        IEnumerable<AccountPostDto> Items,
        int Total);
}
