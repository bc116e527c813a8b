/*
 * Fetches public Google News and Google Trends RSS feeds and maps each item to TrendingItemDto for
 * the frontend. Each endpoint builds a feed URL from the query, downloads it with a 15-second
 * timeout, and hands the XML to a parser. The parser strips HTML, fills defaults and assigns a
 * descending rank score by position. Any failure, whether network, timeout, cancellation or
 * malformed XML, is logged as a warning and answered with an empty list, so callers never see an
 * error status.
 */
using System.Globalization;
using System.Net;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;

namespace SocialPosting.Api.Controllers;

/// <summary>
/// Shared item shape for both feeds. Category defaults to NEWS, and PublishedAt holds an ISO 8601
/// round-trip UTC string.
/// </summary>
public class TrendingItemDto
{
    public string Id { get; set; } = "";
    public string Source { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string Url { get; set; } = "";
    public string? Thumbnail { get; set; }
    public int TrendScore { get; set; }
    public TrendingStatsDto Stats { get; set; } = new();
    public string Category { get; set; } = "NEWS";
    public List<string>? Tags { get; set; }
    public string? Subreddit { get; set; }
    public string? Author { get; set; }
    public string? SourceName { get; set; }
    public string PublishedAt { get; set; } = "";
}

/// <summary>
/// All counts are nullable. Google News items leave every count empty, and Trends items fill only
/// Views.
/// </summary>
public class TrendingStatsDto
{
    public int? Upvotes { get; set; }
    public int? Comments { get; set; }
    public int? Views { get; set; }
    public int? Shares { get; set; }
}

[ApiController]
[Route("api/trending")]
public class TrendingController : ControllerBase
{
    private readonly IHttpClientFactory _http;
    private readonly ILogger<TrendingController> _log;

    public TrendingController(IHttpClientFactory http, ILogger<TrendingController> log)
    {
        _http = http;
        _log = log;
    }

    /// <summary>
    /// Region is upper-cased only for the locale lookup and goes into gl as given. Category picks
    /// the feed section and also labels the returned items.
    /// </summary>
    [HttpGet("google-news")]
    public async Task<ActionResult<List<TrendingItemDto>>> GoogleNews(
        [FromQuery] string region = "US",
        [FromQuery] string category = "ALL",
        [FromQuery] int limit = 30,
        CancellationToken ct = default)
    {
        var (hl, ceid) = LocaleForRegion(region);
        var topic = GoogleNewsTopicCode(category);
        // An empty topic code, which category ALL or any unknown value produces, selects the
        // top-stories feed instead of a topic section.
        var url = string.IsNullOrEmpty(topic)
            ? $"https://news.google.com/rss?hl={hl}&gl={region}&ceid={ceid}"
            : $"https://news.google.com/rss/headlines/section/topic/{topic}?hl={hl}&gl={region}&ceid={ceid}";

        try
        {
            // Timeout and User-Agent are set on each freshly created client, not on a shared named
            // client.
            var client = _http.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(15);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; ZennovikTrendBot/1.0)");
            var raw = await client.GetStringAsync(url, ct);
            var items = ParseRss(raw, category, limit);
            return Ok(items);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Google News fetch failed for region={Region} category={Category}", region, category);
            return Ok(new List<TrendingItemDto>());
        }
    }

    /// <summary>
    /// Works like GoogleNews, but takes no category, and every item is labelled VIRAL.
    /// </summary>
    [HttpGet("google-trends")]
    public async Task<ActionResult<List<TrendingItemDto>>> GoogleTrends(
        [FromQuery] string region = "US",
        [FromQuery] int limit = 25,
        CancellationToken ct = default)
    {
        var url = $"https://trends.google.com/trending/rss?geo={region}";
        try
        {
            var client = _http.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(15);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; ZennovikTrendBot/1.0)");
            var raw = await client.GetStringAsync(url, ct);
            var items = ParseTrendsRss(raw, limit, region);
            return Ok(items);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Google Trends fetch failed for region={Region}", region);
            return Ok(new List<TrendingItemDto>());
        }
    }

    /// <summary>
    /// Only the first limit items are read. TrendScore drops by 2 per position from 95 and is
    /// floored at 20: i = 0 gives 95, i = 10 gives 75, and i = 38 would give 19, clamped to 20.
    /// </summary>
    private static List<TrendingItemDto> ParseRss(string xml, string category, int limit)
    {
        var doc = XDocument.Parse(xml);
        var items = doc.Descendants("item").Take(limit).ToList();
        var results = new List<TrendingItemDto>(items.Count);
        for (var i = 0; i < items.Count; i++)
        {
            var it = items[i];
            var title = (string?)it.Element("title") ?? "";
            var link = (string?)it.Element("link") ?? "";
            var pubDate = (string?)it.Element("pubDate") ?? "";
            var sourceEl = it.Element("source");
            var sourceName = sourceEl != null ? (string?)sourceEl : null;
            var desc = (string?)it.Element("description") ?? "";
            DateTimeOffset pub;
            // An unreadable pubDate falls back to the current time instead of skipping the item. A
            // date without an offset is taken as UTC.
            if (!DateTimeOffset.TryParse(pubDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out pub))
                pub = DateTimeOffset.UtcNow;

            results.Add(new TrendingItemDto
            {
                Id = $"gnews-{Math.Abs((link + title).GetHashCode())}",
                Source = "GOOGLE_NEWS",
                Platform = "TWITTER",
                Title = StripHtml(title),
                Description = StripHtml(desc).Length > 220 ? StripHtml(desc)[..220] : StripHtml(desc),
                Url = link,
                TrendScore = Math.Min(100, Math.Max(20, 95 - i * 2)),
                Stats = new TrendingStatsDto(),
                Category = NormalizeCategory(category),
                SourceName = sourceName ?? "Google News",
                PublishedAt = pub.UtcDateTime.ToString("O"),
            });
        }
        return results;
    }

    /// <summary>
    /// Trend-specific fields such as approx_traffic, picture and news_item sit in the Trends
    /// namespace, while title and pubDate are read without a namespace.
    /// </summary>
    private static List<TrendingItemDto> ParseTrendsRss(string xml, int limit, string region)
    {
        var ns = (XNamespace)"https://trends.google.com/trending/rss";
        var doc = XDocument.Parse(xml);
        var items = doc.Descendants("item").Take(limit).ToList();
        var results = new List<TrendingItemDto>(items.Count);
        for (var i = 0; i < items.Count; i++)
        {
            var it = items[i];
            var title = StripHtml((string?)it.Element("title") ?? "");
            // Blank titles are skipped after Take(limit), so fewer than limit items can be
            // returned. Their positions still count toward the score.
            if (string.IsNullOrWhiteSpace(title)) continue;
            var traffic = (string?)it.Element(ns + "approx_traffic") ?? "";
            var pic = (string?)it.Element(ns + "picture");
            var picSrc = (string?)it.Element(ns + "picture_source");
            var pubDate = (string?)it.Element("pubDate") ?? "";
            DateTimeOffset pub;
            if (!DateTimeOffset.TryParse(pubDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out pub))
                pub = DateTimeOffset.UtcNow;
            var newsItem = it.Element(ns + "news_item");
            var newsUrl = (string?)newsItem?.Element(ns + "news_item_url");
            var newsSource = (string?)newsItem?.Element(ns + "news_item_source");
            var snippet = (string?)newsItem?.Element(ns + "news_item_snippet");

            results.Add(new TrendingItemDto
            {
                Id = $"gtrends-{Math.Abs(title.GetHashCode())}",
                Source = "GOOGLE_TRENDS",
                Platform = "TWITTER",
                Title = title,
                Description = !string.IsNullOrWhiteSpace(snippet)
                    ? (StripHtml(snippet).Length > 220 ? StripHtml(snippet)[..220] : StripHtml(snippet))
                    : string.IsNullOrEmpty(traffic) ? null : $"{traffic} searches today",
                Url = !string.IsNullOrWhiteSpace(newsUrl)
                    ? newsUrl
                    : $"https://trends.google.com/trends/explore?q={Uri.EscapeDataString(title)}&geo={Uri.EscapeDataString(region)}",
                Thumbnail = pic,
                TrendScore = Math.Min(100, Math.Max(30, 100 - i * 2)),
                Stats = new TrendingStatsDto { Views = ParseTrafficToInt(traffic) },
                Category = "VIRAL",
                SourceName = newsSource ?? picSrc ?? "Google Trends",
                PublishedAt = pub.UtcDateTime.ToString("O"),
            });
        }
        return results;
    }

    /// <summary>
    /// Turns traffic text into a number. For example, "200K+" loses the plus, leaving 200 × 1,000 =
    /// 200,000, and "2,000,000+" becomes 2000000. Blank or unparsable text yields null.
    /// </summary>
    private static int? ParseTrafficToInt(string traffic)
    {
        if (string.IsNullOrWhiteSpace(traffic)) return null;
        var s = traffic.Trim().Replace(",", "").Replace("+", "");
        double mult = 1;
        // Only one suffix is honored, compared case-insensitively, and it is removed before
        // parsing.
        if (s.EndsWith("K", StringComparison.OrdinalIgnoreCase)) { mult = 1_000; s = s[..^1]; }
        else if (s.EndsWith("M", StringComparison.OrdinalIgnoreCase)) { mult = 1_000_000; s = s[..^1]; }
        else if (s.EndsWith("B", StringComparison.OrdinalIgnoreCase)) { mult = 1_000_000_000; s = s[..^1]; }
        if (!double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var val)) return null;
        // Products above int.MaxValue are capped, so "5B" returns int.MaxValue instead of
        // overflowing.
        return (int)Math.Min(int.MaxValue, val * mult);
    }

    /// <summary>
    /// Tags become spaces before entities are decoded, so escaped markup such as &amp;lt;b&amp;gt;
    /// remains as literal text. Whitespace runs then collapse to single spaces.
    /// </summary>
    private static string StripHtml(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var noTags = System.Text.RegularExpressions.Regex.Replace(s, "<.*?>", " ");
        var decoded = WebUtility.HtmlDecode(noTags);
        return System.Text.RegularExpressions.Regex.Replace(decoded, "\\s+", " ").Trim();
    }

    /// <summary>
    /// Maps a region to the hl and ceid values. Unlisted regions get US English, while the caller
    /// still sends the original region as gl.
    /// </summary>
    private static (string hl, string ceid) LocaleForRegion(string region) => region.ToUpperInvariant() switch
    {
        "US" => ("en-US", "US:en"),
        "GB" => ("en-GB", "GB:en"),
        "IN" => ("en-IN", "IN:en"),
        "PK" => ("en-PK", "PK:en"),
        "CA" => ("en-CA", "CA:en"),
        "AU" => ("en-AU", "AU:en"),
        "DE" => ("de", "DE:de"),
        "FR" => ("fr", "FR:fr"),
        "BR" => ("pt-BR", "BR:pt-419"),
        "JP" => ("ja", "JP:ja"),
        "KR" => ("ko", "KR:ko"),
        "AE" => ("ar", "AE:ar"),
        _ => ("en-US", "US:en"),
    };

    /// <summary>
    /// NEWS maps to the WORLD section. Every other unlisted value, including ALL, GAMING and VIRAL,
    /// maps to "" and so to top stories.
    /// </summary>
    private static string GoogleNewsTopicCode(string category) => (category ?? "").ToUpperInvariant() switch
    {
        "TECHNOLOGY" => "TECHNOLOGY",
        "ENTERTAINMENT" => "ENTERTAINMENT",
        "SPORTS" => "SPORTS",
        "BUSINESS" => "BUSINESS",
        "SCIENCE" => "SCIENCE",
        "NEWS" => "WORLD",
        _ => "",
    };

    /// <summary>
    /// Keeps the eight known labels, upper-cased, and turns everything else, including ALL and
    /// null, into NEWS.
    /// </summary>
    private static string NormalizeCategory(string category) => (category ?? "").ToUpperInvariant() switch
    {
        "TECHNOLOGY" or "ENTERTAINMENT" or "SPORTS" or "GAMING" or "BUSINESS" or "SCIENCE" or "NEWS" or "VIRAL" => (category ?? "").ToUpperInvariant(),
        _ => "NEWS",
    };
}
