/*
 * Creates and manages TikTok ads through the Business API v1.3: it lists advertisers and
 * campaigns, builds a full campaign, switches campaign status, and fetches daily campaign reports.
 * Each public method gets a client that carries the access token, sends a JSON body (or a
 * multipart form for the image), and hands the response to ParseAsync, which returns the inner
 * data or throws. CreateFullCampaignAsync makes four requests in a fixed order, because each one
 * needs the id returned by the step before it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace SocialPosting.Api.Services;

/// <summary>
/// AdvertiserId is sent with every one of the four create requests, including the image upload.
/// </summary>
public record CreateTikTokCampaignDto(
    string AdvertiserId,
    TikTokCampaignInput Campaign,
    TikTokAdGroupInput AdGroup,
    TikTokAdInput Ad);

public record TikTokCampaignInput(string Name, string Objective, decimal Budget);

/// <summary>
/// A null or empty ScheduleStartTime or ScheduleEndTime is left out of the ad group request.
/// </summary>
public record TikTokAdGroupInput(
    string Name,
    decimal Budget,
    string[] LocationIds,
    string Gender,
    string[] AgeGroups,
    string? ScheduleStartTime,
    string? ScheduleEndTime);

/// <summary>
/// ImageBase64 is decoded only at upload time, so bad base64 throws FormatException after the
/// campaign and ad group already exist.
/// </summary>
public record TikTokAdInput(
    string Name,
    string ImageBase64,
    string FileName,
    string AdText,
    string CallToAction,
    string LandingPageUrl);

public class TikTokAdsService : ITikTokAdsService
{
    private const string Base = "https://business-api.tiktok.com/open_api/v1.3";
    private readonly IHttpClientFactory _http;
    private readonly ILogger<TikTokAdsService> _log;

    public TikTokAdsService(IHttpClientFactory http, ILogger<TikTokAdsService> log)
    {
        _http = http;
        _log = log;
    }

    // All Business API calls authenticate with a header, never the URL.
    private HttpClient Client(string token)
    {
        // Each call builds its own client, so the token header belongs to that client alone.
        var c = _http.CreateClient();
        c.DefaultRequestHeaders.Add("Access-Token", token);
        return c;
    }

    /// <summary>
    /// Default serializer options keep member names exactly as written, which is why the request
    /// objects spell their members in snake_case.
    /// </summary>
    private static StringContent Json(object body) =>
        new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    // Business API wraps everything in {code, message, data}; code != 0 is a failure.
    private static async Task<JsonElement> ParseAsync(HttpResponseMessage resp)
    {
        var text = await resp.Content.ReadAsStringAsync();
        // The HTTP status is never checked; success depends only on the envelope code. A body that
        // is not JSON throws JsonException, and a missing "code" throws KeyNotFoundException.
        var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var code = root.GetProperty("code").GetInt32();
        if (code != 0)
            throw new Exception(root.TryGetProperty("message", out var msg) ? msg.GetString() : text);
        return root.GetProperty("data");
    }

    private static string TikTokId(JsonElement data, string field)
    {
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty(field, out var el))
            return el.ValueKind == JsonValueKind.String ? el.GetString()! : el.GetInt64().ToString();
        throw new InvalidOperationException($"TikTok response missing field '{field}'");
    }

    public async Task<object> ListAdvertisersAsync(string accessToken)
    {
        // The field list is a JSON array, percent-encoded so it fits in the query string.
        var fields = Uri.EscapeDataString("[\"advertiser_id\",\"advertiser_name\",\"currency\",\"status\"]");
        var resp = await Client(accessToken).GetAsync($"{Base}/oauth2/advertiser/get/?fields={fields}");
        return await ParseAsync(resp);
    }

    public async Task<object> ListCampaignsAsync(string accessToken, string advertiserId)
    {
        var fields = Uri.EscapeDataString("[\"campaign_id\",\"campaign_name\",\"objective_type\",\"status\",\"budget\"]");
        var resp = await Client(accessToken).GetAsync($"{Base}/campaign/get/?advertiser_id={advertiserId}&fields={fields}");
        return await ParseAsync(resp);
    }

    // Four-step flow: campaign → ad group (targeting) → image upload → ad.
    public async Task<object> CreateFullCampaignAsync(string accessToken, CreateTikTokCampaignDto dto)
    {
        var client = Client(accessToken);

        // The campaign is created disabled with a daily budget, so nothing runs until
        // UpdateStatusAsync enables it.
        var campaignResp = await client.PostAsync($"{Base}/campaign/create/", Json(new
        {
            advertiser_id = dto.AdvertiserId,
            campaign_name = dto.Campaign.Name,
            objective_type = dto.Campaign.Objective,
            budget_mode = "BUDGET_MODE_DAY",
            budget = dto.Campaign.Budget,
            operation_status = "DISABLE"
        }));
        var campaignId = TikTokId(await ParseAsync(campaignResp), "campaign_id");

        // A dictionary is used here so the optional schedule keys can be added only when they are
        // supplied.
        var adGroup = new Dictionary<string, object?>
        {
            ["advertiser_id"] = dto.AdvertiserId,
            ["campaign_id"] = campaignId,
            ["adgroup_name"] = dto.AdGroup.Name,
            ["budget_mode"] = "BUDGET_MODE_DAY",
            ["budget"] = dto.AdGroup.Budget,
            ["location_ids"] = dto.AdGroup.LocationIds,
            ["gender"] = dto.AdGroup.Gender,
            ["age_groups"] = dto.AdGroup.AgeGroups,
            ["operation_status"] = "DISABLE",
            ["placement_type"] = "PLACEMENT_TYPE_AUTOMATIC",
            ["billing_event"] = "CPC",
            ["bid_type"] = "BID_TYPE_NO_BID"
        };
        if (!string.IsNullOrEmpty(dto.AdGroup.ScheduleStartTime)) adGroup["schedule_start_time"] = dto.AdGroup.ScheduleStartTime;
        if (!string.IsNullOrEmpty(dto.AdGroup.ScheduleEndTime)) adGroup["schedule_end_time"] = dto.AdGroup.ScheduleEndTime;

        var adGroupResp = await client.PostAsync($"{Base}/adgroup/create/", Json(adGroup));
        var adGroupId = TikTokId(await ParseAsync(adGroupResp), "adgroup_id");

        var form = new MultipartFormDataContent();
        form.Add(new StringContent(dto.AdvertiserId), "advertiser_id");
        // The name check is case-sensitive, so "banner.jpeg" is sent as "banner.jpeg.jpg" and
        // "photo.PNG" as "photo.PNG.jpg".
        form.Add(new ByteArrayContent(Convert.FromBase64String(dto.Ad.ImageBase64)),
            "image_file", dto.Ad.FileName.EndsWith(".jpg") || dto.Ad.FileName.EndsWith(".png") ? dto.Ad.FileName : dto.Ad.FileName + ".jpg");
        var imageResp = await client.PostAsync($"{Base}/file/image/ad/upload/", form);
        var imageData = await ParseAsync(imageResp);
        // Unlike the other ids, image_id is read directly: it must be a string, and if it is
        // missing the call throws KeyNotFoundException.
        var imageId = imageData.GetProperty("image_id").GetString();

        // The ad is also created disabled, with one single-image creative that points at the
        // uploaded image.
        var adResp = await client.PostAsync($"{Base}/ad/create/", Json(new
        {
            advertiser_id = dto.AdvertiserId,
            adgroup_id = adGroupId,
            operation_status = "DISABLE",
            creatives = new[]
            {
                new
                {
                    ad_name = dto.Ad.Name,
                    ad_text = dto.Ad.AdText,
                    call_to_action = dto.Ad.CallToAction,
                    landing_page_url = dto.Ad.LandingPageUrl,
                    image_ids = new[] { imageId },
                    ad_format = "SINGLE_IMAGE"
                }
            }
        }));
        // If any step throws, whatever the earlier steps created stays on the account; nothing
        // here removes it.
        var adId = TikTokId(await ParseAsync(adResp), "ad_id");

        _log.LogInformation("TikTok campaign created: campaign={C} adGroup={G} image={I} ad={A}",
            campaignId, adGroupId, imageId, adId);

        return new { CampaignId = campaignId, AdGroupId = adGroupId, ImageId = imageId, AdId = adId };
    }

    public async Task<object> UpdateStatusAsync(string accessToken, string advertiserId, string campaignId, string status)
    {
        // The status string is passed through unchanged, and only one campaign is updated per
        // call.
        var resp = await Client(accessToken).PostAsync($"{Base}/campaign/status/update/", Json(new
        {
            advertiser_id = advertiserId,
            campaign_ids = new[] { campaignId },
            operation_status = status
        }));
        return await ParseAsync(resp);
    }

    public async Task<object> GetInsightsAsync(string accessToken, string advertiserId, string since, string until)
    {
        // This asks for per-day rows for each campaign between since and until. No later page is
        // requested, so at most the first 100 rows come back.
        var resp = await Client(accessToken).PostAsync($"{Base}/report/integrated/get/", Json(new
        {
            advertiser_id = advertiserId,
            report_type = "BASIC",
            data_level = "AUCTION_CAMPAIGN",
            dimensions = new[] { "campaign_id", "stat_time_day" },
            metrics = new[] { "impressions", "reach", "clicks", "spend" },
            start_date = since,
            end_date = until,
            page_size = 100
        }));
        return await ParseAsync(resp);
    }
}
