using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;
using SocialPosting.Api.Entities;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Controllers;

/// <summary>
/// Pulled analytics for connected accounts + their published posts. Polling-driven
/// (no webhooks) — the client triggers <c>refresh</c> on demand, e.g. when an account
/// page is opened. Every fetch writes a snapshot row so we keep history; the overview
/// endpoint serves the latest stored snapshot.
/// </summary>
[ApiController]
[Route("api/analytics")]
public class AnalyticsController : ControllerBase
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Providers are matched on Platform by string equality and the first match wins. An account
    /// whose platform has no provider gets a "not wired" message instead of a lookup failure.
    /// </summary>
    private readonly IEnumerable<IPlatformAnalyticsService> _providers;

    public AnalyticsController(AppDbContext db, IEnumerable<IPlatformAnalyticsService> providers)
    {
        _db = db;
        _providers = providers;
    }

    /// <summary>
    /// Account-level overview: latest follower snapshot (refreshed on read if stale)
    /// + the posts published in the last <paramref name="days"/> with whatever
    /// per-post snapshot is most recent.
    /// </summary>
    [HttpGet("accounts/{accountId:guid}/overview")]
    public async Task<IActionResult> Overview(
        [FromRoute] Guid accountId, [FromQuery] int days = 30, CancellationToken ct = default)
    {
        var acc = await _db.SocialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (acc is null) return NotFound(new { error = "Account not found." });

        // A days value below 1 is raised to 1, so the window always reaches back at least one day.
        // For example, days=30 puts the cutoff 30×24h before now.
        var since = DateTime.UtcNow.AddDays(-Math.Max(1, days));

        // If we have nothing, zero followers, OR the latest snapshot is older than 6h, try a live fetch.
        // Capture the failure reason so the client can tell the user *why* nothing
        // showed up instead of leaving them to guess.
        var latest = await _db.AccountMetricSnapshots
            .Where(s => s.AccountId == accountId)
            .OrderByDescending(s => s.CapturedAt)
            .FirstOrDefaultAsync(ct);

        string? liveFetchError = null;
        // A stored count of zero also forces a fetch. An account that really reads 0 is therefore
        // re-polled on every request, not only after 6h.
        var shouldFetch = latest is null
            || latest.Followers == 0
            || DateTime.UtcNow - latest.CapturedAt > TimeSpan.FromHours(6);
        if (shouldFetch)
        {
            var svc = _providers.FirstOrDefault(p => p.Platform == acc.Platform);
            if (svc is not null)
            {
                try
                {
                    var fresh = await svc.GetAccountMetricsAsync(acc, ct);
                    if (fresh is not null)
                    {
                        var snap = new AccountMetricSnapshot
                        {
                            AccountId = accountId,
                            Followers = fresh.Followers,
                            Following = fresh.Following,
                            ProfileViews = fresh.ProfileViews,
                            MediaCount = fresh.MediaCount,
                        };
                        _db.AccountMetricSnapshots.Add(snap);
                        // The snapshot is saved before the prior-snapshot query below, so that
                        // query can see it. When it is the account's only row, the fallback picks
                        // it as prior too and the delta comes out 0.
                        await _db.SaveChangesAsync(ct);
                        latest = snap;
                    }
                    else
                    {
                        liveFetchError = "Provider returned no data (token expired, missing scope, or rate limited).";
                    }
                }
                catch (Exception ex)
                {
                    // A throwing provider does not fail the overview. Whatever snapshot is stored
                    // is still served, with this reason attached.
                    liveFetchError = $"Provider call crashed: {ex.Message}";
                }
            }
            else
            {
                liveFetchError = $"Analytics for '{acc.Platform}' aren't wired yet.";
            }
        }

        // Follower delta = today's value vs the latest snapshot taken before the window
        // started, or the first one inside it when none is older. Cheap proxy without
        // needing a dedicated time-series column.
        var prior = await _db.AccountMetricSnapshots
            .Where(s => s.AccountId == accountId && s.CapturedAt <= since)
            .OrderByDescending(s => s.CapturedAt)
            .FirstOrDefaultAsync(ct)
            ?? await _db.AccountMetricSnapshots
            .Where(s => s.AccountId == accountId)
            .OrderBy(s => s.CapturedAt)
            .FirstOrDefaultAsync(ct);

        // Only the 50 most recent posts in the window are returned, newest first. Older posts
        // inside the window are left out.
        var posts = await _db.PublishedPosts
            .Where(p => p.AccountId == accountId && p.PublishedAt >= since)
            .OrderByDescending(p => p.PublishedAt)
            .Take(50)
            .ToListAsync(ct);

        // An empty id list matches no snapshot rows, so every post below gets metrics = null.
        var postIds = posts.Select(p => p.Id).ToList();
        // Pull the most-recent snapshot per post in one round trip.
        var latestRows = await _db.PostMetricSnapshots
            .Where(s => postIds.Contains(s.PublishedPostId))
            .GroupBy(s => s.PublishedPostId)
            .Select(g => g.OrderByDescending(s => s.CapturedAt).First())
            .ToListAsync(ct);
        // The rows come one per group, so keys are unique and ToDictionary cannot hit a duplicate.
        var byPost = latestRows.ToDictionary(s => s.PublishedPostId, s => s);

        // Delta example: latest 1,250 and prior 1,000 give +250. With no snapshots at all, both
        // sides fall back to 0 and so does the delta.
        return Ok(new
        {
            account = new
            {
                acc.Id, acc.Platform, acc.Handle, acc.DisplayName, acc.AvatarUrl,
            },
            // Why the snapshot is what it is — null = healthy, else a human-readable reason.
            // The client surfaces this verbatim so users know "no data" usually means
            // "your token doesn't grant the right scope" rather than "you have 0 followers".
            liveFetchError,
            followers = new
            {
                current = latest?.Followers ?? 0,
                delta = (latest?.Followers ?? 0) - (prior?.Followers ?? 0),
                capturedAt = latest?.CapturedAt,
            },
            posts = posts.Select(p =>
            {
                // A miss leaves snap null, so the client gets metrics: null rather than zeros.
                byPost.TryGetValue(p.Id, out var snap);
                return new
                {
                    p.Id,
                    p.ExternalId,
                    p.ExternalUrl,
                    p.PostType,
                    p.PublishedAt,
                    p.CaptionSnippet,
                    metrics = snap is null ? null : new
                    {
                        snap.Impressions, snap.Reach, snap.Views,
                        snap.Likes, snap.Comments, snap.Shares, snap.Saves,
                        snap.CapturedAt,
                    },
                };
            }),
        });
    }

    /// <summary>Force a live re-pull for one published post.</summary>
    [HttpPost("posts/{publishedPostId:guid}/refresh")]
    public async Task<IActionResult> RefreshPost([FromRoute] Guid publishedPostId, CancellationToken ct)
    {
        var post = await _db.PublishedPosts.FirstOrDefaultAsync(p => p.Id == publishedPostId, ct);
        if (post is null) return NotFound(new { error = "Post not found." });

        var acc = await _db.SocialAccounts.FirstOrDefaultAsync(a => a.Id == post.AccountId, ct);
        if (acc is null) return NotFound(new { error = "Owning account not found." });

        // The provider is chosen by the post's own Platform, while the token comes from the owning
        // account.
        var svc = _providers.FirstOrDefault(p => p.Platform == post.Platform);
        if (svc is null) return BadRequest(new { error = $"Analytics for '{post.Platform}' not wired yet." });

        var metrics = await svc.GetPostMetricsAsync(acc, post, ct);
        // A null result maps to 502 and nothing is stored, so the previous snapshot stays the
        // latest.
        if (metrics is null) return StatusCode(502, new { error = "Provider returned no data." });

        var snap = new PostMetricSnapshot
        {
            PublishedPostId = post.Id,
            Impressions = metrics.Impressions,
            Reach = metrics.Reach,
            Views = metrics.Views,
            Likes = metrics.Likes,
            Comments = metrics.Comments,
            Shares = metrics.Shares,
            Saves = metrics.Saves,
        };
        _db.PostMetricSnapshots.Add(snap);
        await _db.SaveChangesAsync(ct);

        // The provider's metrics are echoed as received, next to the stored snapshot's CapturedAt.
        return Ok(new { post.Id, snap.CapturedAt, metrics });
    }

    /// <summary>
    /// Pull the account's recent posts from the platform's API and import any that
    /// aren't already in PublishedPosts. Lets the analytics view show "your last
    /// 25 posts" even when those posts weren't published through this app.
    /// </summary>
    [HttpPost("accounts/{accountId:guid}/backfill")]
    public async Task<IActionResult> Backfill(
        [FromRoute] Guid accountId, [FromQuery] int limit = 25, CancellationToken ct = default)
    {
        var acc = await _db.SocialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (acc is null) return NotFound(new { error = "Account not found." });

        var svc = _providers.FirstOrDefault(p => p.Platform == acc.Platform);
        if (svc is null) return BadRequest(new { error = $"Analytics for '{acc.Platform}' not wired yet." });

        // limit goes to the provider unchanged. found reports what came back and imported reports
        // how many were new.
        var recent = await svc.ListRecentPostsAsync(acc, limit, ct);
        if (recent.Count == 0) return Ok(new { imported = 0, reason = "Provider returned no posts." });

        // Idempotent: skip posts we already have a row for (platform + external id pair).
        var ids = recent.Select(r => r.ExternalId).ToList();
        // Existing rows are matched on Platform + ExternalId across every account, not just this
        // one. A post already stored under another account of the same platform is therefore
        // skipped.
        var existing = await _db.PublishedPosts
            .Where(p => p.Platform == acc.Platform && ids.Contains(p.ExternalId))
            .Select(p => p.ExternalId)
            .ToListAsync(ct);
        var existingSet = new HashSet<string>(existing);

        var imported = 0;
        foreach (var h in recent)
        {
            if (existingSet.Contains(h.ExternalId)) continue;
            _db.PublishedPosts.Add(new PublishedPost
            {
                AccountId = accountId,
                Platform = acc.Platform,
                ExternalId = h.ExternalId,
                ExternalUrl = h.ExternalUrl,
                PostType = h.PostType,
                CaptionSnippet = h.CaptionSnippet,
                PublishedAt = h.PublishedAt,
            });
            imported++;
        }
        // Nothing is written when every returned post already has a row.
        if (imported > 0) await _db.SaveChangesAsync(ct);

        return Ok(new { imported, found = recent.Count });
    }

    /// <summary>
    /// Refresh metrics for every post in the account's published-posts list within
    /// the last <paramref name="days"/> days. Server-side fan-out keeps the client API
    /// chatter low — one call instead of N — and concurrency is capped so we don't
    /// melt the underlying provider's rate limit.
    /// </summary>
    [HttpPost("accounts/{accountId:guid}/refresh-all-metrics")]
    public async Task<IActionResult> RefreshAllMetrics(
        [FromRoute] Guid accountId, [FromQuery] int days = 30, CancellationToken ct = default)
    {
        var acc = await _db.SocialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (acc is null) return NotFound(new { error = "Account not found." });

        var svc = _providers.FirstOrDefault(p => p.Platform == acc.Platform);
        if (svc is null) return BadRequest(new { error = $"Analytics for '{acc.Platform}' not wired yet." });

        var since = DateTime.UtcNow.AddDays(-Math.Max(1, days));
        var posts = await _db.PublishedPosts
            .Where(p => p.AccountId == accountId && p.PublishedAt >= since)
            .ToListAsync(ct);

        if (posts.Count == 0) return Ok(new { refreshed = 0, total = 0 });

        // 4-way concurrency cap.
        var sem = new SemaphoreSlim(4);
        // Snapshots are collected in memory and added to the DbContext only after all tasks
        // finish, because a DbContext must not be used by concurrent operations.
        var snapshots = new List<PostMetricSnapshot>();
        var lockObj = new object();
        var refreshed = 0;

        // If any provider call throws, WhenAll rethrows and nothing from this batch is saved,
        // including the calls that succeeded.
        await Task.WhenAll(posts.Select(async post =>
        {
            // WaitAsync sits outside the try, so a cancelled wait never reaches Release for a slot
            // it did not take.
            await sem.WaitAsync(ct);
            try
            {
                var metrics = await svc.GetPostMetricsAsync(acc, post, ct);
                // A null result counts toward total but not toward refreshed.
                if (metrics is null) return;
                var snap = new PostMetricSnapshot
                {
                    PublishedPostId = post.Id,
                    Impressions = metrics.Impressions,
                    Reach = metrics.Reach,
                    Views = metrics.Views,
                    Likes = metrics.Likes,
                    Comments = metrics.Comments,
                    Shares = metrics.Shares,
                    Saves = metrics.Saves,
                };
                // Up to four continuations can finish at the same moment, so the list and the
                // counter are only touched under the lock.
                lock (lockObj)
                {
                    snapshots.Add(snap);
                    refreshed++;
                }
            }
            finally
            {
                sem.Release();
            }
        }));

        if (snapshots.Count > 0)
        {
            _db.PostMetricSnapshots.AddRange(snapshots);
            await _db.SaveChangesAsync(ct);
        }

        return Ok(new { refreshed, total = posts.Count });
    }

    /// <summary>Top performing posts in the window, ranked by engagement (likes+comments+shares+saves).</summary>
    [HttpGet("accounts/{accountId:guid}/top")]
    public async Task<IActionResult> Top(
        [FromRoute] Guid accountId,
        [FromQuery] int days = 30,
        [FromQuery] int take = 10,
        CancellationToken ct = default)
    {
        // The account's existence is not checked here; an unknown id simply yields an empty list.
        // days and take are floored at 1.
        var since = DateTime.UtcNow.AddDays(-Math.Max(1, days));
        var posts = await _db.PublishedPosts
            .Where(p => p.AccountId == accountId && p.PublishedAt >= since)
            .ToListAsync(ct);

        var ids = posts.Select(p => p.Id).ToList();
        // Most recent snapshot per post.
        var latest = await _db.PostMetricSnapshots
            .Where(s => ids.Contains(s.PublishedPostId))
            .GroupBy(s => s.PublishedPostId)
            .Select(g => g.OrderByDescending(s => s.CapturedAt).First())
            .ToListAsync(ct);

        // The left join keeps posts without a snapshot; they rank with engagement 0 and metrics
        // null. Engagement example: 10 likes + 2 comments + 1 share + 0 saves = 13. Views, reach
        // and impressions do not count.
        var ranked = posts
            .GroupJoin(latest, p => p.Id, s => s.PublishedPostId, (p, joined) => new { p, joined })
            .SelectMany(a => a.joined.DefaultIfEmpty(), (a, s) => new { a.p, s })
            .OrderByDescending(a => a.s is null ? 0 : a.s.Likes + a.s.Comments + a.s.Shares + a.s.Saves)
            .Take(Math.Max(1, take))
            .Select(a => new
            {
                a.p.Id,
                a.p.ExternalId,
                a.p.ExternalUrl,
                a.p.PostType,
                a.p.PublishedAt,
                a.p.CaptionSnippet,
                engagement = a.s is null ? 0 : a.s.Likes + a.s.Comments + a.s.Shares + a.s.Saves,
                metrics = a.s is null ? null : new
                {
                    a.s.Impressions, a.s.Reach, a.s.Views,
                    a.s.Likes, a.s.Comments, a.s.Shares, a.s.Saves,
                },
            })
            .ToList();

        return Ok(new { top = ranked });
    }
}
