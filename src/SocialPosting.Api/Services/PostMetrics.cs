namespace SocialPosting.Api.Services;

/// Engagement of one published post as the platform reports it.
public record PostMetrics(long Impressions, long Reach, long Views, long Likes, long Comments, long Shares, long Saves);

/// Account-level rollup as the platform reports it.
public record AccountMetrics(long Followers, long Following, long ProfileViews, long MediaCount);

/// A post read back from the platform (also the ones made outside this app).
public record HistoricalPost(string ExternalId, string? ExternalUrl, string PostType, string CaptionSnippet, DateTime PublishedAt);
