namespace SocialPosting.Api.Entities;

/// One observation of a post's engagement at a point in time. Snapshots are
/// append-only — "latest" is just the most recent.
public class PostMetricSnapshot
{
    public Guid   Id              { get; set; } = Guid.NewGuid();
    public Guid   PublishedPostId { get; set; }
    public DateTime CapturedAt    { get; set; } = DateTime.UtcNow;

    public long Impressions { get; set; }
    public long Reach       { get; set; }
    public long Views       { get; set; }
    public long Likes       { get; set; }
    public long Comments    { get; set; }
    public long Shares      { get; set; }
    public long Saves       { get; set; }
}

/// Raw observation of a connected account at a point in time.
public class AccountMetricSnapshot
{
    public Guid   Id          { get; set; } = Guid.NewGuid();
    public Guid   AccountId   { get; set; }
    public DateTime CapturedAt { get; set; } = DateTime.UtcNow;

    public long Followers    { get; set; }
    public long Following    { get; set; }
    public long ProfileViews { get; set; }
    public long MediaCount   { get; set; }
}
