using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SocialPosting.Api.Entities;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Tests;

public class AdsTests(StubbedApp app) : IClassFixture<StubbedApp>
{
    private const string Advertiser = "7310000000000000001";

    /// A connected account row holding the given access token, as the OAuth callbacks store it.
    private Guid Account(string platform, string accessToken) => app.Db(db =>
    {
        var enc = app.Services.GetRequiredService<ITokenEncryption>();
        var acc = new SocialAccount
        {
            Platform = platform, ProviderUserId = Guid.NewGuid().ToString("N"), DisplayName = "Maya Lind",
            AccessTokenCipher = enc.Encrypt(accessToken),
        };
        db.SocialAccounts.Add(acc);
        db.SaveChanges();
        return acc.Id;
    });

    private Guid TikTokAccount() => Account("tiktok", app.World.SignIn("tiktok").Issue("tt-3001", "user.info.basic,video.upload").AccessToken);

    [Fact]
    public async Task TikTok_ads_list_advertisers_create_a_full_campaign_switch_it_and_report_its_spend()
    {
        var client = app.App();
        var ads = $"/api/ads/tiktok/{TikTokAccount()}";

        var advertisers = await client.GetFromJsonAsync<JsonElement>($"{ads}/advertisers");
        var advertiser = Assert.Single(advertisers.GetProperty("list").EnumerateArray());
        Assert.Equal(Advertiser, advertiser.GetProperty("advertiser_id").GetString());
        Assert.Equal("Maya Lind Studio", advertiser.GetProperty("advertiser_name").GetString());

        var image = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "media", "sample.jpg")));
        var create = await client.PostAsJsonAsync($"{ads}/campaigns", new
        {
            advertiserId = Advertiser,
            campaign = new { name = "Spring sale", objective = "TRAFFIC", budget = 60m },
            adGroup = new { name = "Adults US", budget = 40m, locationIds = new[] { "6252001" }, gender = "GENDER_UNLIMITED", ageGroups = new[] { "AGE_25_34" } },
            ad = new { name = "Spring ad", imageBase64 = image, fileName = "spring", adText = "All week long", callToAction = "SHOP_NOW", landingPageUrl = "https://example.com/spring" },
        });
        Assert.Equal(HttpStatusCode.OK, create.StatusCode);
        var created = await create.Content.ReadFromJsonAsync<JsonElement>();
        var campaignId = created.GetProperty("campaignId").GetString();
        Assert.All(new[] { "adGroupId", "imageId", "adId" }, p => Assert.False(string.IsNullOrEmpty(created.GetProperty(p).GetString())));

        async Task<JsonElement> Listed() => Assert.Single((await client.GetFromJsonAsync<JsonElement>($"{ads}/advertisers/{Advertiser}/campaigns"))
            .GetProperty("list").EnumerateArray(), c => c.GetProperty("campaign_id").GetString() == campaignId);
        var listed = await Listed();
        Assert.Equal("Spring sale", listed.GetProperty("campaign_name").GetString());
        Assert.Equal("TRAFFIC", listed.GetProperty("objective_type").GetString());
        Assert.Equal("DISABLE", listed.GetProperty("status").GetString());

        // Enabled for a while, then disabled: it delivered today, within its ad group's budget.
        foreach (var status in new[] { "ENABLE", "DISABLE" })
        {
            var switched = await client.PostAsJsonAsync($"{ads}/advertisers/{Advertiser}/campaigns/{campaignId}/status", new { status });
            Assert.Equal(HttpStatusCode.OK, switched.StatusCode);
            Assert.Equal(status, (await Listed()).GetProperty("status").GetString());
        }

        var today = DateTime.UtcNow;
        var report = await client.GetFromJsonAsync<JsonElement>(
            $"{ads}/advertisers/{Advertiser}/insights?since={today.AddDays(-7):yyyy-MM-dd}&until={today.AddDays(1):yyyy-MM-dd}");
        var row = Assert.Single(report.GetProperty("list").EnumerateArray(),
            r => r.GetProperty("dimensions").GetProperty("campaign_id").GetString() == campaignId);
        Assert.Equal("40.00", row.GetProperty("metrics").GetProperty("spend").GetString());
        Assert.Equal("10000", row.GetProperty("metrics").GetProperty("impressions").GetString());
    }

    [Fact]
    public async Task TikTok_ads_need_a_connected_tiktok_account_and_surface_business_api_errors()
    {
        var client = app.App();

        var unknown = await client.GetAsync($"/api/ads/tiktok/{Guid.NewGuid()}/advertisers");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal("Account not found.", await Error(unknown));

        var linkedIn = await client.GetAsync($"/api/ads/tiktok/{Account("linkedin", "li-token")}/advertisers");
        Assert.Equal(HttpStatusCode.BadRequest, linkedIn.StatusCode);
        Assert.Equal("Account is not a TikTok account.", await Error(linkedIn));

        // The Business API answers HTTP 200 with a non-zero code: the service turns it into the error.
        var foreign = await client.GetAsync($"/api/ads/tiktok/{TikTokAccount()}/advertisers/7319999999999999999/campaigns");
        Assert.Equal(HttpStatusCode.BadRequest, foreign.StatusCode);
        Assert.Equal("Advertiser 7319999999999999999 does not exist or is not authorized for this access token.", await Error(foreign));
    }

    [Fact]
    public async Task Meta_ads_need_a_facebook_account_with_a_user_token()
    {
        // A Page row without the user token (RefreshTokenCipher) does not count.
        Account("facebook", "page-token");
        var resp = await app.App().GetAsync("/api/ads/meta/adaccounts");
        Assert.Equal(HttpStatusCode.BadRequest, resp.StatusCode);
        Assert.Equal("No connected Facebook account found. Go to Accounts, disconnect and reconnect Facebook to get a fresh token.", await Error(resp));
    }

    private static async Task<string?> Error(HttpResponseMessage resp) =>
        (await resp.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString();
}
