/*
 * Drives the API's ads endpoints end to end against the platform stub. Each test stores a social
 * account row holding a token the stub knows, calls /api/ads/tiktok/{account} or /api/ads/meta,
 * and checks the JSON the API passes back, sometimes by reading the stub's world directly. All
 * tests share one StubbedApp fixture, so rows and stub objects made by one test stay visible to
 * the next. For that reason assertions pick their own objects by id, and the Meta account test
 * clears facebook rows first. Both platforms' spend figures come from a day's ad-level budget at a
 * CPM of 4.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PlatformStub;
using SocialPosting.Api.Entities;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Tests;

public class AdsTests(StubbedApp app) : IClassFixture<StubbedApp>
{
    /// <summary>
    /// The one advertiser the stub lists for the seeded TikTok user. Requests carry it as
    /// advertiserId and in URL paths.
    /// </summary>
    private const string Advertiser = "7310000000000000001";

    /// A connected account row holding the given access token, as the OAuth callbacks store it.
    private Guid Account(string platform, string accessToken) => app.Db(db =>
    {
        // The token is encrypted with the app's own ITokenEncryption, so the service can decrypt
        // it the same way as a token stored by a real OAuth connection.
        var enc = app.Services.GetRequiredService<ITokenEncryption>();
        // ProviderUserId is a fresh random value, so each call yields a row with its own provider
        // id.
        var acc = new SocialAccount
        {
            Platform = platform, ProviderUserId = Guid.NewGuid().ToString("N"), DisplayName = "Maya Lind",
            AccessTokenCipher = enc.Encrypt(accessToken),
        };
        db.SocialAccounts.Add(acc);
        db.SaveChanges();
        // The generated Id exists only after SaveChanges. It becomes the account segment of the
        // ads URLs.
        return acc.Id;
    });

    /// <summary>
    /// Issues a live token straight from the stub's TikTok sign-in for seeded user tt-3001, without
    /// an OAuth round trip. The stub accepts it until it is expired.
    /// </summary>
    private Guid TikTokAccount() => Account("tiktok", app.World.SignIn("tiktok").Issue("tt-3001", "user.info.basic,video.upload").AccessToken);

    [Fact]
    public async Task TikTok_ads_list_advertisers_create_a_full_campaign_switch_it_and_report_its_spend()
    {
        var client = app.App();
        var ads = $"/api/ads/tiktok/{TikTokAccount()}";

        // The API's answer keeps the Business API's list wrapper and snake_case field names.
        var advertisers = await client.GetFromJsonAsync<JsonElement>($"{ads}/advertisers");
        var advertiser = Assert.Single(advertisers.GetProperty("list").EnumerateArray());
        Assert.Equal(Advertiser, advertiser.GetProperty("advertiser_id").GetString());
        Assert.Equal("Maya Lind Studio", advertiser.GetProperty("advertiser_name").GetString());

        // The sample image is read from the test's base directory and sent as base64 for the ad
        // image.
        var image = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "media", "sample.jpg")));
        // One request creates the campaign, ad group, image and ad. The campaign budget of 60 is
        // above the ad group's 40, and the 40 is what later shows as spend.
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
        // Each step's id must be present, so a creation that stopped before the ad fails here.
        Assert.All(new[] { "adGroupId", "imageId", "adId" }, p => Assert.False(string.IsNullOrEmpty(created.GetProperty(p).GetString())));

        // Re-lists the advertiser's campaigns on every call and picks this one by id, since the
        // shared fixture may hold campaigns from other tests.
        async Task<JsonElement> Listed() => Assert.Single((await client.GetFromJsonAsync<JsonElement>($"{ads}/advertisers/{Advertiser}/campaigns"))
            .GetProperty("list").EnumerateArray(), c => c.GetProperty("campaign_id").GetString() == campaignId);
        var listed = await Listed();
        Assert.Equal("Spring sale", listed.GetProperty("campaign_name").GetString());
        Assert.Equal("TRAFFIC", listed.GetProperty("objective_type").GetString());
        // A new campaign is listed as DISABLE, so nothing is spent before the status switches
        // below.
        Assert.Equal("DISABLE", listed.GetProperty("status").GetString());

        // Enabled for a while, then disabled: it delivered today, within its ad group's budget.
        foreach (var status in new[] { "ENABLE", "DISABLE" })
        {
            // Each switch is checked through a fresh listing, which proves the status reached the
            // stub and not only the API's response.
            var switched = await client.PostAsJsonAsync($"{ads}/advertisers/{Advertiser}/campaigns/{campaignId}/status", new { status });
            Assert.Equal(HttpStatusCode.OK, switched.StatusCode);
            Assert.Equal(status, (await Listed()).GetProperty("status").GetString());
        }

        // The window runs from seven days back to tomorrow, so today's UTC spend falls inside it
        // even near midnight.
        var today = DateTime.UtcNow;
        var report = await client.GetFromJsonAsync<JsonElement>(
            $"{ads}/advertisers/{Advertiser}/insights?since={today.AddDays(-7):yyyy-MM-dd}&until={today.AddDays(1):yyyy-MM-dd}");
        var row = Assert.Single(report.GetProperty("list").EnumerateArray(),
            r => r.GetProperty("dimensions").GetProperty("campaign_id").GetString() == campaignId);
        // Spend is the ad group's 40.00, not the campaign's 60. At a CPM of 4 that buys 40 / 4 ×
        // 1000 = 10000 impressions. Metrics come back as strings.
        Assert.Equal("40.00", row.GetProperty("metrics").GetProperty("spend").GetString());
        Assert.Equal("10000", row.GetProperty("metrics").GetProperty("impressions").GetString());
    }

    [Fact]
    public async Task TikTok_ads_need_a_connected_tiktok_account_and_surface_business_api_errors()
    {
        var client = app.App();

        // A random Guid matches no stored account, so the API answers 404 with this message.
        var unknown = await client.GetAsync($"/api/ads/tiktok/{Guid.NewGuid()}/advertisers");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal("Account not found.", await StubbedApp.ErrorOf(unknown));

        // A LinkedIn row is refused with 400 because of its platform, whatever its token.
        var linkedIn = await client.GetAsync($"/api/ads/tiktok/{Account("linkedin", "li-token")}/advertisers");
        Assert.Equal(HttpStatusCode.BadRequest, linkedIn.StatusCode);
        Assert.Equal("Account is not a TikTok account.", await StubbedApp.ErrorOf(linkedIn));

        // The Business API answers HTTP 200 with a non-zero code: the service turns it into the error.
        var foreign = await client.GetAsync($"/api/ads/tiktok/{TikTokAccount()}/advertisers/7319999999999999999/campaigns");
        // The advertiser id is not the seeded one, so the stub's error message reaches the caller
        // as a 400.
        Assert.Equal(HttpStatusCode.BadRequest, foreign.StatusCode);
        Assert.Equal("Advertiser 7319999999999999999 does not exist or is not authorized for this access token.", await StubbedApp.ErrorOf(foreign));
    }

    [Fact]
    public async Task Meta_ads_need_a_facebook_account_with_a_user_token()
    {
        // A Page row without the user token (RefreshTokenCipher) does not count; rows connected by other tests go first.
        app.Db(db => { db.SocialAccounts.RemoveRange(db.SocialAccounts.Where(a => a.Platform == "facebook")); return db.SaveChanges(); });
        // The only facebook row left holds just a Page token, which the API refuses with reconnect
        // advice.
        Account("facebook", "page-token");
        var resp = await app.App().GetAsync("/api/ads/meta/adaccounts");
        Assert.Equal(HttpStatusCode.BadRequest, resp.StatusCode);
        Assert.Equal("No connected Facebook account found. Go to Accounts, disconnect and reconnect Facebook to get a fresh token.", await StubbedApp.ErrorOf(resp));
    }

    /// <summary>
    /// The seeded SEK ad account that the full campaign and its insights run against.
    /// </summary>
    private const string AdAccount = "act_40001";

    /// A full Meta campaign as the front end sends it: sample.jpg as the image, a schedule around today.
    private static object MetaCampaign(string adAccountId, string objective, string? pageAccessToken = null) => new
    {
        adAccountId, pageId = "20001",
        campaign = new { name = "Bun week", objective },
        adSet = new { name = "Malmo adults", dailyBudget = 25m, countries = new[] { "SE" }, ageMin = 25, ageMax = 54, gender = 0,
            startTime = DateTime.UtcNow.AddDays(-1).ToString("O"), endTime = DateTime.UtcNow.AddDays(30).ToString("O") },
        creative = new { name = "Buns", imageBase64 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "media", "sample.jpg"))),
            message = "Fresh every morning", link = "https://lindbakery.example.com", headline = "Cardamom buns", description = "Back this week",
            callToAction = "ORDER_NOW", instagramActorId = "17841400000001", pageAccessToken },
    };

    [Fact]
    public async Task Meta_ads_list_accounts_pages_pixels_create_a_full_campaign_manage_it_and_report_its_spend()
    {
        await app.ConnectedAsync("facebook", "maya@example.com");
        var client = app.App();
        async Task<JsonElement> Get(string path) => await client.GetFromJsonAsync<JsonElement>("/api/ads/meta/" + path);
        // Asserts success with the response body as the failure message, so a Graph error prints
        // its text in the test output.
        async Task<JsonElement> Post(string path, object? body = null)
        {
            var resp = await client.PostAsJsonAsync("/api/ads/meta/" + path, body);
            var json = await resp.Content.ReadFromJsonAsync<JsonElement>();
            Assert.True(resp.IsSuccessStatusCode, json.ToString());
            return json;
        }
        static string? Str(JsonElement e, string name) => e.GetProperty(name).GetString();
        async Task<JsonElement> Campaign(string id) =>
            Assert.Single((await Get($"adaccounts/{AdAccount}/campaigns")).EnumerateArray(), c => Str(c, "id") == id);

        // Both seeded ad accounts come back in seed order with their currencies.
        Assert.Equal(["act_40001 SEK", "act_40002 EUR"], (await Get("adaccounts")).EnumerateArray().Select(a => $"{Str(a, "id")} {Str(a, "currency")}"));
        var page = Assert.Single((await Get("pages")).EnumerateArray(), p => Str(p, "name") == "Lind Bakery");
        Assert.Equal(["50001", "50002"], (await Get("pixels")).EnumerateArray().Select(p => Str(p, "id")));

        // The Page's accessToken, taken from the pages listing, goes into the creative as
        // pageAccessToken.
        var created = await Post("campaigns", MetaCampaign(AdAccount, "OUTCOME_TRAFFIC", Str(page, "accessToken")));
        var (campaignId, adSetId, adId) = (Str(created, "campaignId")!, Str(created, "adSetId")!, Str(created, "adId")!);
        // The campaign is created PAUSED, so no spend accrues before the ACTIVE switches below.
        Assert.Equal("PAUSED", Str(await Campaign(campaignId), "status"));
        var adSet = Assert.Single((await Get($"campaigns/{campaignId}/adsets")).EnumerateArray());
        // The daily budget is stored in minor units: 25 × 100 = 2500. The country list is stored
        // as targeting.geo_locations.countries.
        Assert.Equal((adSetId, "2500", "SE"), (Str(adSet, "id"), Str(adSet, "dailyBudget"), adSet.GetProperty("targeting").GetProperty("geo_locations").GetProperty("countries")[0].GetString()));
        var ad = Assert.Single((await Get($"adsets/{adSetId}/ads")).EnumerateArray());
        Assert.Equal(adId, Str(ad, "id"));
        // The ad's thumbnailUrl, fetched through the browser client, must return exactly the
        // uploaded sample.jpg bytes.
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "media", "sample.jpg")), await app.Browser.GetByteArrayAsync(Str(ad, "thumbnailUrl")));
        // The Page id the API reports for the campaign is the 20001 sent with the creative.
        Assert.Equal("20001", Str(await Get($"campaigns/{campaignId}/page-id"), "pageId"));

        // Delivering for a while today, then paused and renamed.
        foreach (var id in new[] { campaignId, adSetId, adId }) await Post($"{id}/status", new { status = "ACTIVE" });
        // Campaign, ad set and ad are all set ACTIVE, and then only the campaign is paused. The
        // insights below still show a full day's budget.
        await Post($"{campaignId}/status", new { status = "PAUSED" });
        await Post($"{campaignId}/rename", new { name = "Bun week 2" });
        var listed = await Campaign(campaignId);
        Assert.Equal(("Bun week 2", "PAUSED"), (Str(listed, "name"), Str(listed, "status")));

        // A deep copy with its ad set and ad, then deleted with them.
        var copyId = Str(await Post($"campaigns/{campaignId}/duplicate"), "copied_campaign_id")!;
        // The copy takes the current name plus " - Copy", so it copies data as changed by the
        // rename.
        Assert.Equal("Bun week 2 - Copy", Str(await Campaign(copyId), "name"));
        var copiedSet = Str(Assert.Single((await Get($"campaigns/{copyId}/adsets")).EnumerateArray()), "id")!;
        // The copied ad has its own id, so the ad was copied rather than shared.
        Assert.NotEqual(adId, Str(Assert.Single((await Get($"adsets/{copiedSet}/ads")).EnumerateArray()), "id"));
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/ads/meta/{copyId}")).StatusCode);
        Assert.DoesNotContain(copyId, (await Get($"adaccounts/{AdAccount}/campaigns")).ToString());
        // Deleting the copy also removes its ad set from the stub's store, not only the campaign
        // from the listing.
        Assert.Null(GraphStore.Of(app.World).Get(copiedSet));

        // One day of the ad set's 25.00 budget, at a CPM of 4.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // Exactly one campaign row may exist for the day: the campaign switched ACTIVE above.
        var row = Assert.Single((await Get($"adaccounts/{AdAccount}/insights?since={today}&until={today}&level=campaign")).EnumerateArray());
        // At a CPM of 4, 25.00 buys 25 / 4 × 1000 = 6250 impressions.
        Assert.Equal(("25.00", "6250"), (Str(row, "spend"), Str(row, "impressions")));
        // Without a level: one row at the ad account's own level, its total for the day.
        var total = Assert.Single((await Get($"adaccounts/{AdAccount}/insights?since={today}&until={today}")).EnumerateArray());
        // The account-level total equals the single campaign's 25.00.
        Assert.Equal("25.00", Str(total, "spend"));
    }

    [Fact]
    public async Task Meta_campaign_errors_come_back_as_messages_and_sales_campaigns_take_the_first_pixel()
    {
        await app.ConnectedAsync("facebook", "maya@example.com");
        var client = app.App();

        // act_49999 is not a seeded ad account, so the campaign step fails on the Graph.
        var unknown = await client.PostAsJsonAsync("/api/ads/meta/campaigns", MetaCampaign("act_49999", "OUTCOME_TRAFFIC"));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        // The expected message names the failing step, then gives the Graph's error text, then a
        // bar and one more value.
        Assert.Equal("Campaign: Unsupported post request. Object with ID 'act_49999' does not exist, cannot be loaded due to missing permissions, or does not support this operation. | 33", await StubbedApp.ErrorOf(unknown));

        // Without a PixelId: the account's first pixel, or no promoted object on an account without pixels.
        foreach (var (account, pixel) in new[] { (AdAccount, "50001"), ("act_40002", null) })
        {
            // MetaCampaign sends no pixel id, so any pixel must come from the ad account.
            var created = await client.PostAsJsonAsync("/api/ads/meta/campaigns", MetaCampaign(account, "OUTCOME_SALES"));
            var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("campaignId").GetString();
            // promoted_object is read from the stub's stored campaign fields. It is null on an
            // account without pixels, hence the ?. on both reads.
            var promoted = GraphStore.Of(app.World).Get(id)!.Fields["promoted_object"];
            Assert.Equal(pixel, (string?)promoted?["pixel_id"]);
            Assert.Equal(pixel is null ? null : "PURCHASE", (string?)promoted?["custom_event_type"]);
        }
    }
}
