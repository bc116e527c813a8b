using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

public interface IPlatformAnalyticsService
{
    string Platform { get; }

    /// <summary>Metrics for one of our published posts. Returns zeros when the platform has no data yet.</summary>
    Task<PostMetrics> GetPostMetricsAsync(SocialAccount account, PublishedPost post, CancellationToken ct);

    /// <summary>Account-level rollup. Implementations may return partial nulls if the API is silent (e.g. Google Business has no demographics).</summary>
    Task<AccountMetrics> GetAccountMetricsAsync(SocialAccount account, CancellationToken ct);

    /// <summary>
    /// Live analytics for the account's recently-published posts, pulled directly from the
    /// platform.
    /// </summary>
    Task<IReadOnlyList<HistoricalPost>> ListRecentPostsAsync(SocialAccount account, int limit, CancellationToken ct);
}
