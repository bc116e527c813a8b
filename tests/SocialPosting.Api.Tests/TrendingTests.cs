/*
 * Checks how the trending endpoints map the stub's Google News and Google Trends feeds into one
 * item shape, filtered by region, category and limit. Feeds with nothing usable must give an empty
 * array instead of an error.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace SocialPosting.Api.Tests;

public class TrendingTests(StubbedApp app) : IClassFixture<StubbedApp>
{
    [Fact]
    public async Task Google_news_and_trends_are_mapped_to_items_per_region_and_category()
    {
        // The category is sent in lowercase but comes back in upper case in each item.
        var tech = await GetAsync("/api/trending/google-news?region=US&category=technology");
        Assert.Equal(["Chipmakers race to ship smaller AI servers - Example Tech", "Phone makers agree on one charging standard - Example Wire"],
            tech.Select(i => i.GetProperty("title").GetString()));
        Assert.Equal(("https://www.example-tech.com/ai-servers", "Example Tech", "TECHNOLOGY", "2025-06-02T14:00:00.0000000Z"),
            (tech[0].GetProperty("url").GetString(), tech[0].GetProperty("sourceName").GetString(),
             tech[0].GetProperty("category").GetString(), tech[0].GetProperty("publishedAt").GetString()));

        // Without a category, the GB item carries NEWS. limit=1 cuts the list to one item, which
        // Single enforces.
        var gb = await GetAsync("/api/trending/google-news?region=GB&limit=1");
        Assert.Equal(("High street footfall rises for third month - Example Times", "NEWS"),
            (gb.Single().GetProperty("title").GetString(), gb[0].GetProperty("category").GetString()));

        var trends = await GetAsync("/api/trending/google-trends?region=US");
        Assert.Equal(["nba finals", "solar eclipse"], trends.Select(i => i.GetProperty("title").GetString()));
        // For trends, views holds a whole number, while description holds text: the traffic phrase
        // for the first item and a sentence for the second.
        Assert.Equal((1_000_000, "1M+ searches today", "https://www.example-sports.com/finals", "Example Sports", "https://encrypted-tbn0.gstatic.com/images?q=finals"),
            (trends[0].GetProperty("stats").GetProperty("views").GetInt32(), trends[0].GetProperty("description").GetString(),
             trends[0].GetProperty("url").GetString(), trends[0].GetProperty("sourceName").GetString(), trends[0].GetProperty("thumbnail").GetString()));
        Assert.Equal((200_000, "Clear skies are expected across the Midwest."),
            (trends[1].GetProperty("stats").GetProperty("views").GetInt32(), trends[1].GetProperty("description").GetString()));
        var gbTrend = (await GetAsync("/api/trending/google-trends?region=GB")).Single();
        // The GB trend's url is a Trends explore link with the query escaped (a space becomes %20)
        // and geo set to the region.
        Assert.Equal("https://trends.google.com/trends/explore?q=wimbledon%20tickets&geo=GB", gbTrend.GetProperty("url").GetString());
    }

    /// <summary>
    /// The cases cover a region with no matching news, a region with no trends and a region value
    /// that is not a code. Each must answer success with an empty array.
    /// </summary>
    [Theory]
    [InlineData("/api/trending/google-news?region=JP&category=SPORTS")]
    [InlineData("/api/trending/google-trends?region=JP")]
    [InlineData("/api/trending/google-trends?region=not%20a%20region")]
    public async Task An_empty_or_unreadable_feed_gives_an_empty_list(string url)
    {
        Assert.Empty(await GetAsync(url));
    }

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status, so every caller also asserts a success
    /// answer. The ! assumes the body is a JSON array, not null.
    /// </summary>
    private async Task<JsonElement[]> GetAsync(string url) => (await app.App().GetFromJsonAsync<JsonElement[]>(url))!;
}
