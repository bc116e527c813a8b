/*
 * Fetches post metrics, recent published posts and follower counts for a Facebook account from the
 * Graph API, mapping the JSON replies into PostMetrics, HistoricalPost and AccountMetrics records.
 * Each public method first decrypts the account's stored token through the injected encryption
 * service, puts it in the query string of each Graph URL, and sends GET requests through a client
 * from the HTTP client factory. Decrypt errors, non-success statuses and exceptions, including
 * cancellation, are logged as warnings and end in null or an empty list instead of being thrown.
 * Calls share no state beyond the injected services.
 */
using System.Text.Json;
using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

public class FacebookAnalyticsService : IPlatformAnalyticsService
{
    /// <summary>
    /// Used in every URL below, so changing it moves all three endpoints to the same Graph version
    /// together.
    /// </summary>
    private const string GraphVersion = "v21.0";
    private readonly IHttpClientFactory _http;
    private readonly ITokenEncryption _enc;
    private readonly ILogger<FacebookAnalyticsService> _log;

    public FacebookAnalyticsService(IHttpClientFactory http, ITokenEncryption enc, ILogger<FacebookAnalyticsService> log)
    {
        _http = http; _enc = enc; _log = log;
    }

    public string Platform => "facebook";

    /// <summary>
    /// Returns null when the post has no external id, the token cannot be decrypted, both requests
    /// fail, or anything throws; when only one of the two requests succeeds, the counts it would
    /// have supplied stay zero.
    /// </summary>
    public async Task<PostMetrics?> GetPostMetricsAsync(SocialAccount account, PublishedPost post, CancellationToken ct)
    {
        // Without an external id there is no Graph node to query.
        if (string.IsNullOrEmpty(post.ExternalId)) return null;
        string access;
        try { access = _enc.Decrypt(account.AccessTokenCipher); }
        catch (Exception ex) { _log.LogWarning(ex, "FB token decrypt failed for account {AccountId}", account.Id); return null; }

        // One client serves both requests, which differ only in path and query.
        var http = _http.CreateClient();

        // 1. Insights for views/impressions/reach.
        var insightsUrl = $"https://graph.facebook.com/{GraphVersion}/{post.ExternalId}/insights" +
            $"?metric=post_impressions,post_impressions_unique,post_video_views,post_video_views_unique" +
            $"&access_token={Uri.EscapeDataString(access)}";

        // 2. Summary counts (likes/comments/shares).
        var summaryUrl = $"https://graph.facebook.com/{GraphVersion}/{post.ExternalId}" +
            $"?fields=shares,comments.summary(true).limit(0),reactions.summary(true).limit(0)" +
            $"&access_token={Uri.EscapeDataString(access)}";

        long impressions = 0, reach = 0, views = 0, likes = 0, comments = 0, shares = 0;

        try
        {
            // Both requests are started before either is awaited, so they run at once; if either
            // throws, WhenAll rethrows and the catch below discards both results.
            var insTask = http.GetAsync(insightsUrl, ct);
            var sumTask = http.GetAsync(summaryUrl, ct);
            await Task.WhenAll(insTask, sumTask);

            // Bodies are read whatever the status, because the failure branch logs the insights
            // body.
            var insBody = await insTask.Result.Content.ReadAsStringAsync(ct);
            var sumBody = await sumTask.Result.Content.ReadAsStringAsync(ct);

            if (insTask.Result.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(insBody);
                if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in data.EnumerateArray())
                    {
                        // Entries without a name cannot be matched to a metric and are skipped.
                        var name = item.TryGetProperty("name", out var n) ? n.GetString() : null;
                        if (name == null) continue;
                        long total = 0;
                        // Only the first element of values is read; a missing array, an empty one
                        // or a non-numeric value leaves total at 0.
                        if (item.TryGetProperty("values", out var values) && values.ValueKind == JsonValueKind.Array && values.GetArrayLength() > 0)
                        {
                            var first = values[0];
                            if (first.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number)
                            {
                                total = v.GetInt64();
                            }
                        }
                        switch (name)
                        {
                            case "post_impressions": impressions = total; break;
                            case "post_impressions_unique": reach = total; break;
                            // Both video metrics feed views and the larger wins whatever their
                            // order, e.g. post_video_views 120 and post_video_views_unique 90 give
                            // 120.
                            case "post_video_views": views = Math.Max(views, total); break;
                            case "post_video_views_unique": views = Math.Max(views, total); break;
                        }
                    }
                }
            }
            else
            {
                _log.LogWarning("FB insights {Status} for {ExternalId}: {Body}",
                    insTask.Result.StatusCode, post.ExternalId, insBody);
            }

            if (sumTask.Result.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(sumBody);
                var root = doc.RootElement;
                // Each summary count is optional and stays zero when absent, but a present count
                // that is not a number makes GetInt64 throw, and the whole call then returns null.
                if (root.TryGetProperty("shares", out var s) && s.TryGetProperty("count", out var c)) shares = c.GetInt64();
                if (root.TryGetProperty("comments", out var cm) && cm.TryGetProperty("summary", out var cs) && cs.TryGetProperty("total_count", out var ct_))
                    comments = ct_.GetInt64();
                // The reactions total is stored as likes, so every reaction type counts toward it.
                if (root.TryGetProperty("reactions", out var r) && r.TryGetProperty("summary", out var rs) && rs.TryGetProperty("total_count", out var rt))
                    likes = rt.GetInt64();
            }
            // Partial data is kept: null is returned only when both requests were unsuccessful.
            if (!insTask.Result.IsSuccessStatusCode && !sumTask.Result.IsSuccessStatusCode) return null;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "FB analytics crash for {ExternalId}", post.ExternalId);
            return null;
        }

        return new PostMetrics(impressions, reach, views, likes, comments, shares, 0);
    }

    /// <summary>
    /// Reads one page of results only; no paging link is followed, and the requested limit is
    /// clamped to 1..100, so 0 becomes 1 and 250 becomes 100. Any failure yields an empty list
    /// rather than null.
    /// </summary>
    public async Task<IReadOnlyList<HistoricalPost>> ListRecentPostsAsync(SocialAccount account, int limit, CancellationToken ct)
    {
        string access;
        try { access = _enc.Decrypt(account.AccessTokenCipher); }
        catch (Exception ex) { _log.LogWarning(ex, "FB token decrypt failed for account {AccountId}", account.Id); return Array.Empty<HistoricalPost>(); }

        var fields = "id,message,created_time,permalink_url,attachments{media_type,subattachments}";
        var url = $"https://graph.facebook.com/{GraphVersion}/{account.ProviderUserId}/published_posts" +
                  $"?fields={fields}&limit={Math.Clamp(limit, 1, 100)}&access_token={Uri.EscapeDataString(access)}";

        try
        {
            var http = _http.CreateClient();
            var resp = await http.GetAsync(url, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("FB published_posts {Status}: {Body}", resp.StatusCode, body);
                return Array.Empty<HistoricalPost>();
            }

            var results = new List<HistoricalPost>();
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                return Array.Empty<HistoricalPost>();

            foreach (var item in data.EnumerateArray())
            {
                var externalId = item.TryGetProperty("id", out var id) ? id.GetString() : null;
                // Posts without an id cannot be referenced later and are dropped.
                if (string.IsNullOrEmpty(externalId)) continue;

                var caption = item.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
                // Line feeds become spaces before trimming, then the caption is cut to its first
                // 160 characters.
                caption = caption.Replace('\n', ' ').Trim();
                if (caption.Length > 160) caption = caption[..160];

                // Falls back to the current UTC time when created_time is missing or does not
                // parse.
                var publishedAt = DateTime.UtcNow;
                // TryParse may return a local time, so the result is converted to UTC before it is
                // stored.
                if (item.TryGetProperty("created_time", out var ct_) && DateTime.TryParse(ct_.GetString(), out var created))
                    publishedAt = created.ToUniversalTime();

                var permalink = item.TryGetProperty("permalink_url", out var pl) ? pl.GetString() : null;

                // media_type lives under attachments.data[0]
                var postType = "text";
                // With no attachments the post stays "text"; otherwise only the first attachment
                // decides: a photo with subattachments or an album is "carousel", a video is
                // "video", and any other or missing media type is "single".
                if (item.TryGetProperty("attachments", out var atts) &&
                    atts.TryGetProperty("data", out var aData) && aData.ValueKind == JsonValueKind.Array && aData.GetArrayLength() > 0)
                {
                    var a0 = aData[0];
                    // Lower-casing makes the match below case-insensitive; a null media type falls
                    // to "single".
                    var mediaType = a0.TryGetProperty("media_type", out var mt) ? mt.GetString()?.ToLowerInvariant() : null;
                    var hasSub = a0.TryGetProperty("subattachments", out _);
                    postType = mediaType switch
                    {
                        "photo" => hasSub ? "carousel" : "single",
                        "video" => "video",
                        "album" => "carousel",
                        _ => "single",
                    };
                }

                results.Add(new HistoricalPost(externalId, permalink, postType, caption, publishedAt));
            }
            return results;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "FB published_posts crash for {Page}", account.ProviderUserId);
            return Array.Empty<HistoricalPost>();
        }
    }

    /// <summary>
    /// Returns null on decrypt failure, non-success status or exception; otherwise it always
    /// returns metrics, even when no count field is present.
    /// </summary>
    public async Task<AccountMetrics?> GetAccountMetricsAsync(SocialAccount account, CancellationToken ct)
    {
        string access;
        try { access = _enc.Decrypt(account.AccessTokenCipher); }
        catch (Exception ex) { _log.LogWarning(ex, "FB token decrypt failed for account {AccountId}", account.Id); return null; }

        var url = $"https://graph.facebook.com/{GraphVersion}/{account.ProviderUserId}?fields=followers_count,fan_count" +
                  $"&access_token={Uri.EscapeDataString(access)}";
        try
        {
            var http = _http.CreateClient();
            var resp = await http.GetAsync(url, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("FB page node {Status} for {Page}: {Body}", resp.StatusCode, account.ProviderUserId, body);
                return null;
            }
            using var doc = JsonDocument.Parse(body);
            long followers = 0;
            // followers_count is preferred and fan_count is read only when followers_count is
            // absent or not a number, e.g. a body holding only fan_count 500 gives 500; with
            // neither, followers is 0.
            if (doc.RootElement.TryGetProperty("followers_count", out var fc) && fc.ValueKind == JsonValueKind.Number)
                followers = fc.GetInt64();
            else if (doc.RootElement.TryGetProperty("fan_count", out var fans) && fans.ValueKind == JsonValueKind.Number)
                followers = fans.GetInt64();
            // Only the follower count is filled; the other three values are fixed at zero.
            return new AccountMetrics(followers, 0, 0, 0);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "FB account metrics crash for {Page}", account.ProviderUserId);
            return null;
        }
    }
}
