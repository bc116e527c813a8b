/*
 * Wraps the Facebook Graph API for ad management. Every public method first loads a stored,
 * decrypted access token, builds a Graph URL or form body around it, sends one or more HTTP
 * requests and maps the JSON reply into anonymous objects. Reads are GETs whose 'data' arrays are
 * mapped field by field, with defaults for missing keys; writes are form-encoded POSTs or DELETEs.
 * CreateFullCampaignAsync chains five POSTs in a fixed order, each feeding the ID returned by the
 * previous step into the next. Error bodies become exception text through MetaError, except in
 * GetCampaignPageIdAsync, which returns null instead.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;

namespace SocialPosting.Api.Services;

public class MetaAdsService : IMetaAdsService
{
    /// <summary>
    /// Base address for every request; the version segment sits in the path, so changing this
    /// string changes the API version all methods call.
    /// </summary>
    private const string Graph = "https://graph.facebook.com/v21.0";
    /// <summary>
    /// Read only by GetTokenAsync, to find the account row holding the token cipher.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Turns the stored cipher back into the token that is sent with each request.
    /// </summary>
    private readonly ITokenEncryption _enc;
    /// <summary>
    /// Supplies a fresh HttpClient through Http() for each operation.
    /// </summary>
    private readonly IHttpClientFactory _http;
    private readonly ILogger<MetaAdsService> _log;

    public MetaAdsService(AppDbContext db, ITokenEncryption enc, IHttpClientFactory http, ILogger<MetaAdsService> log)
    {
        _db = db; _enc = enc; _http = http; _log = log;
    }

    // ── Token ────────────────────────────────────────────────────────────────
    private async Task<string> GetTokenAsync()
    {
        // Pick the Facebook account that actually has a stored token (pages stay "active" after token expiry)
        var account = await _db.SocialAccounts
            .FirstOrDefaultAsync(a => a.Platform == "facebook" && a.Status == "active" && a.RefreshTokenCipher != null);
        // Throws rather than returning null, so every public method, GetCampaignPageIdAsync
        // included, fails with this message when no row matches. When several rows match, which
        // one is used depends on database order, because the query applies no OrderBy.
        if (account is null)
            throw new InvalidOperationException("No connected Facebook account found. Go to Accounts, disconnect and reconnect Facebook to get a fresh token.");
        // The query above already excludes null ciphers, which is why the null-forgiving operator
        // is used here.
        return _enc.Decrypt(account.RefreshTokenCipher!);
    }

    /// <summary>
    /// Normalises an ad account ID to the act_ form used by the account edges, then URL-escapes it.
    /// For example, "123" becomes "act_123" and "act_123" is left as it is, so callers may pass
    /// either form.
    /// </summary>
    private static string ActId(string id) => Uri.EscapeDataString(id.StartsWith("act_") ? id : $"act_{id}");

    /// <summary>
    /// Escapes an object ID so that it stays a single path segment; a '/' or '?' in the ID cannot
    /// change the request path or start a query.
    /// </summary>
    private static string Seg(string id) => Uri.EscapeDataString(id);

    /// <summary>
    /// Each call creates a new client; methods that send several requests keep one client in a
    /// local variable instead.
    /// </summary>
    private HttpClient Http() => _http.CreateClient();

    // ── Ad Accounts ──────────────────────────────────────────────────────────
    public async Task<object> ListAdAccountsAsync()
    {
        var token = await GetTokenAsync();
        // The token travels in the query string. Only the first page of the reply's 'data' array
        // is read, because no paging cursor is followed.
        var resp  = await Http().GetAsync($"{Graph}/me/adaccounts?fields=id,name,currency,account_status&access_token={token}");
        var body  = await resp.Content.ReadAsStringAsync();
        // A non-success status becomes a plain Exception carrying MetaError's condensed text. A
        // success body without 'data' makes GetProperty throw KeyNotFoundException.
        if (!resp.IsSuccessStatusCode) throw new Exception(MetaError(body));
        var data  = JsonDocument.Parse(body).RootElement.GetProperty("data");
        // Missing fields fall back to an empty name, USD currency and status "1". account_status
        // uses ToString, which works whether the value is a JSON number or a string; a number 1
        // gives "1".
        return data.EnumerateArray().Select(a => new {
            id           = a.GetProperty("id").GetString(),
            name         = a.TryGetProperty("name",           out var n) ? n.GetString() : "",
            currency     = a.TryGetProperty("currency",       out var c) ? c.GetString() : "USD",
            accountStatus= a.TryGetProperty("account_status", out var s) ? s.ToString()  : "1"
        }).ToList();
    }

    // ── Facebook Pages (owned by the user's Meta account) ───────────────────
    public async Task<object> ListPagesAsync()
    {
        var token = await GetTokenAsync();
        // Each page's own access_token is requested alongside its ID and returned to the caller
        // unchanged. It is distinct from the user token that authorises this request.
        var resp  = await Http().GetAsync($"{Graph}/me/accounts?fields=id,name,access_token,category&access_token={token}");
        var body  = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new Exception(MetaError(body));
        var data  = JsonDocument.Parse(body).RootElement.GetProperty("data");
        // Only id is required; a missing name, token or category becomes an empty string.
        return data.EnumerateArray().Select(p => new {
            id          = p.GetProperty("id").GetString(),
            name        = p.TryGetProperty("name",         out var n) ? n.GetString() : "",
            accessToken = p.TryGetProperty("access_token", out var t) ? t.GetString() : "",
            category    = p.TryGetProperty("category",     out var cat) ? cat.GetString() : ""
        }).ToList();
    }

    // ── Pixels (Datasets) ────────────────────────────────────────────────────
    public async Task<object> ListPixelsAsync()
    {
        var token = await GetTokenAsync();

        // First get the first ad account to query pixels via the API
        var accResp = await Http().GetAsync($"{Graph}/me/adaccounts?fields=id&limit=1&access_token={token}");
        var accBody = await accResp.Content.ReadAsStringAsync();
        if (!accResp.IsSuccessStatusCode) throw new Exception(MetaError(accBody));
        // Pixels are read through an ad account, and the request above asks for one account only
        // (limit=1). Pixels attached only to other accounts are therefore not returned.
        var accounts = JsonDocument.Parse(accBody).RootElement.GetProperty("data")
            .EnumerateArray().ToList();
        // With no ad account there is nothing to query, so an empty list is returned instead of an
        // error.
        if (accounts.Count == 0) return new List<object>();
        // The ID goes through ActId, so it works whether or not the reply already carries the act_
        // prefix.
        var firstAccId = ActId(accounts[0].GetProperty("id").GetString()!);

        var resp = await Http().GetAsync(
            $"{Graph}/{firstAccId}/adspixels?fields=id,name&access_token={token}");
        var body = await resp.Content.ReadAsStringAsync();
        // Logs at most the first 300 characters of the reply, before the status check, so error
        // bodies are logged too.
        _log.LogInformation("Pixels response: {Json}", body[..Math.Min(body.Length, 300)]);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(MetaError(body));

        var data = JsonDocument.Parse(body).RootElement.GetProperty("data");
        // A pixel without a name gets the placeholder "My Pixel".
        return data.EnumerateArray().Select(p => new {
            id       = p.GetProperty("id").GetString(),
            name     = p.TryGetProperty("name", out var n) ? n.GetString() : "My Pixel"
        }).ToList();
    }

    // ── Campaigns ─────────────────────────────────────────────────────────────
    public async Task<object> ListCampaignsAsync(string adAccountId)
    {
        var token = await GetTokenAsync();
        // Request all fields explicitly; do NOT filter by effective_status as that was hiding
        // newly-created campaigns that were in DRAFT or not yet delivering.
        var url   = $"{Graph}/{ActId(adAccountId)}/campaigns" +
                    $"?fields=id,name,objective,status,effective_status,daily_budget" +
                    $"&limit=100" +
                    $"&access_token={token}";
        // A single page of at most 100 campaigns is fetched; further pages are not requested.
        var resp  = await Http().GetAsync(url);
        var body  = await resp.Content.ReadAsStringAsync();
        // Logs only the first 500 characters of the reply, whatever the status.
        _log.LogInformation("Facebook campaigns raw response: {Json}", body[..Math.Min(body.Length, 500)]);
        if (!resp.IsSuccessStatusCode) throw new Exception(MetaError(body));
        var data  = JsonDocument.Parse(body).RootElement.GetProperty("data");
        // dailyBudget is null when the field is absent, while the other string fields default to
        // empty. Callers can therefore tell "no budget set" apart from a blank value.
        return data.EnumerateArray().Select(c => new {
            id               = c.GetProperty("id").GetString(),
            name             = c.TryGetProperty("name",             out var n)   ? n.GetString()   : "",
            objective        = c.TryGetProperty("objective",        out var o)   ? o.GetString()   : "",
            status           = c.TryGetProperty("status",           out var s)   ? s.GetString()   : "",
            effectiveStatus  = c.TryGetProperty("effective_status", out var es)  ? es.GetString()  : "",
            dailyBudget      = c.TryGetProperty("daily_budget",     out var b)   ? b.GetString()   : null,
        }).ToList();
    }

    // ── Ad Sets ───────────────────────────────────────────────────────────────
    public async Task<object> ListAdSetsAsync(string campaignId)
    {
        var token = await GetTokenAsync();
        // The doubled braces escape the interpolated string and produce insights{...}, which nests
        // the four metrics inside each ad set in the same request. Only one page of at most 50 ad
        // sets is read.
        var url   = $"{Graph}/{Seg(campaignId)}/adsets" +
                    $"?fields=id,name,status,effective_status,daily_budget,billing_event,optimization_goal,targeting,start_time,end_time,insights{{impressions,reach,clicks,spend}}" +
                    $"&limit=50&access_token={token}";
        var resp  = await Http().GetAsync(url);
        var body  = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new Exception(MetaError(body));
        var data  = JsonDocument.Parse(body).RootElement.GetProperty("data");
        // targeting is deserialized again from its raw JSON, so the whole nested structure is
        // handed to the caller. Each metric repeats one guard: an insights key, a data array and
        // at least one row, then that first row's value, otherwise "0". An ad set with no insights
        // key reports impressions "0". Metric values stay as strings.
        return data.EnumerateArray().Select(s => new {
            id              = s.GetProperty("id").GetString(),
            name            = s.TryGetProperty("name",             out var n)   ? n.GetString()   : "",
            status          = s.TryGetProperty("status",           out var st)  ? st.GetString()  : "",
            effectiveStatus = s.TryGetProperty("effective_status", out var es)  ? es.GetString()  : "",
            dailyBudget     = s.TryGetProperty("daily_budget",     out var b)   ? b.GetString()   : null,
            startTime       = s.TryGetProperty("start_time",       out var st2) ? st2.GetString() : null,
            endTime         = s.TryGetProperty("end_time",         out var et)  ? et.GetString()  : null,
            targeting       = s.TryGetProperty("targeting",        out var t)   ? JsonSerializer.Deserialize<object>(t.GetRawText()) : null,
            impressions     = s.TryGetProperty("insights",         out var ins) && ins.TryGetProperty("data", out var insd) && insd.GetArrayLength() > 0
                              ? (insd[0].TryGetProperty("impressions", out var im) ? im.GetString() : "0") : "0",
            reach           = s.TryGetProperty("insights",         out var ins2) && ins2.TryGetProperty("data", out var ins2d) && ins2d.GetArrayLength() > 0
                              ? (ins2d[0].TryGetProperty("reach", out var re) ? re.GetString() : "0") : "0",
            clicks          = s.TryGetProperty("insights",         out var ins3) && ins3.TryGetProperty("data", out var ins3d) && ins3d.GetArrayLength() > 0
                              ? (ins3d[0].TryGetProperty("clicks", out var cl) ? cl.GetString() : "0") : "0",
            spend           = s.TryGetProperty("insights",         out var ins4) && ins4.TryGetProperty("data", out var ins4d) && ins4d.GetArrayLength() > 0
                              ? (ins4d[0].TryGetProperty("spend", out var sp) ? sp.GetString() : "0") : "0",
        }).ToList();
    }

    // ── Ads ───────────────────────────────────────────────────────────────────
    public async Task<object> ListAdsAsync(string adSetId)
    {
        var token = await GetTokenAsync();
        // The creative and its thumbnail come from the same request as the metrics, through nested
        // field lists; at most 50 ads are read.
        var url   = $"{Graph}/{Seg(adSetId)}/ads" +
                    $"?fields=id,name,status,effective_status,creative{{id,name,thumbnail_url,effective_object_story_id}},insights{{impressions,reach,clicks,spend,cpc,cpm,ctr}}" +
                    $"&limit=50&access_token={token}";
        var resp  = await Http().GetAsync(url);
        var body  = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new Exception(MetaError(body));
        var data  = JsonDocument.Parse(body).RootElement.GetProperty("data");
        return data.EnumerateArray().Select(a => {
            // The first insights row is pulled out once as a nullable element. Each metric below
            // then compares TryGetProperty with true, so a missing row gives "0", or null for cpc
            // and ctr.
            var ins = a.TryGetProperty("insights", out var i) && i.TryGetProperty("data", out var id) && id.GetArrayLength() > 0
                      ? id[0] : (JsonElement?)null;
            // thumbnailUrl is null when either the creative or its thumbnail_url is missing.
            return new {
                id              = a.GetProperty("id").GetString(),
                name            = a.TryGetProperty("name",             out var n)   ? n.GetString()    : "",
                status          = a.TryGetProperty("status",           out var st)  ? st.GetString()   : "",
                effectiveStatus = a.TryGetProperty("effective_status", out var es)  ? es.GetString()   : "",
                thumbnailUrl    = a.TryGetProperty("creative",         out var c) && c.TryGetProperty("thumbnail_url", out var th) ? th.GetString() : null,
                impressions     = ins?.TryGetProperty("impressions", out var im) == true ? im.GetString() : "0",
                reach           = ins?.TryGetProperty("reach",       out var re) == true ? re.GetString() : "0",
                clicks          = ins?.TryGetProperty("clicks",      out var cl) == true ? cl.GetString() : "0",
                spend           = ins?.TryGetProperty("spend",       out var sp) == true ? sp.GetString() : "0",
                cpc             = ins?.TryGetProperty("cpc",         out var cpc) == true ? cpc.GetString() : null,
                ctr             = ins?.TryGetProperty("ctr",         out var ctr) == true ? ctr.GetString() : null,
            };
        }).ToList();
    }

    /// <summary>
    /// Fetches the first ad's creative page_id from a campaign.
    /// Returns null if no ad/creative found or Facebook returns an error.
    /// </summary>
    public async Task<string?> GetCampaignPageIdAsync(string campaignId)
    {
        var token = await GetTokenAsync();
        // One client serves both requests in this method.
        var http  = Http();

        // Step 1: get the first ad's creative ID
        var adsResp = await http.GetAsync($"{Graph}/{Seg(campaignId)}/ads?fields=creative{{id}}&limit=1&access_token={token}");
        var adsBody = await adsResp.Content.ReadAsStringAsync();
        _log.LogInformation("[GetCampaignPageId] ads response: {J}", adsBody);
        // From here on, each failed request or missing field exits with null. A missing token from
        // GetTokenAsync, a success body without 'data', or a creative without 'id' still throws.
        if (!adsResp.IsSuccessStatusCode) return null;

        var ads = JsonDocument.Parse(adsBody).RootElement.GetProperty("data");
        if (ads.GetArrayLength() == 0) return null;
        if (!ads[0].TryGetProperty("creative", out var creative)) return null;
        // GetProperty throws if the creative object has no id, unlike the TryGetProperty checks
        // around it.
        var creativeId = creative.GetProperty("id").GetString();
        if (string.IsNullOrEmpty(creativeId)) return null;

        // Step 2: fetch the creative directly — page_id is a top-level field (or inside object_story_spec)
        var creativeResp = await http.GetAsync($"{Graph}/{Seg(creativeId)}?fields=page_id,object_story_spec&access_token={token}");
        var creativeBody = await creativeResp.Content.ReadAsStringAsync();
        _log.LogInformation("[GetCampaignPageId] creative response: {J}", creativeBody);
        if (!creativeResp.IsSuccessStatusCode) return null;

        var root = JsonDocument.Parse(creativeBody).RootElement;
        // The top-level page_id wins and object_story_spec.page_id is the fallback. An empty
        // string counts as absent: page_id "" with a spec page_id "42" returns "42".
        if (root.TryGetProperty("page_id", out var pid))
        {
            var v = pid.GetString();
            if (!string.IsNullOrEmpty(v)) return v;
        }
        if (root.TryGetProperty("object_story_spec", out var oss) && oss.TryGetProperty("page_id", out var ossPid))
        {
            var v = ossPid.GetString();
            if (!string.IsNullOrEmpty(v)) return v;
        }
        return null;
    }

    /// <summary>
    /// Creates a complete campaign → ad set → image upload → creative → ad in one call.
    /// All objects are created in PAUSED state so no real money is spent.
    /// </summary>
    public async Task<object> CreateFullCampaignAsync(CreateMetaCampaignDto dto)
    {
        // The user token drives the campaign and ad set calls; the image, creative and ad steps
        // may use a page token instead.
        var token  = await GetTokenAsync();
        var acId   = ActId(dto.AdAccountId);
        var http   = Http();

        // Step 1: Campaign
        // SALES/LEADS objectives require a pixel/dataset to be linked via promoted_object.
        // If the caller didn't supply one, try to fetch the first available pixel automatically.
        var campFields = new Dictionary<string, string>
        {
            ["name"]               = dto.Campaign.Name,
            ["objective"]          = dto.Campaign.Objective,
            ["status"]             = "PAUSED",
            ["special_ad_categories"] = "[\"NONE\"]",
            ["is_adset_budget_sharing_enabled"] = "false",  // v21.0 requires this when CBO is used
            ["access_token"]       = token,
        };

        var needsPixel = dto.Campaign.Objective is "OUTCOME_SALES" or "OUTCOME_LEADS";
        if (needsPixel)
        {
            var pixelId = dto.Campaign.PixelId;
            if (string.IsNullOrEmpty(pixelId))
            {
                // A failed pixel lookup is ignored rather than thrown, and the campaign is still
                // attempted without promoted_object.
                var pixResp = await Http().GetAsync(
                    $"{Graph}/{acId}/adspixels?fields=id&limit=1&access_token={token}");
                var pixBody = await pixResp.Content.ReadAsStringAsync();
                if (pixResp.IsSuccessStatusCode)
                {
                    var pixels = JsonDocument.Parse(pixBody).RootElement.GetProperty("data")
                        .EnumerateArray().ToList();
                    if (pixels.Count > 0)
                        pixelId = pixels[0].GetProperty("id").GetString();
                }
            }
            // custom_event_type follows the objective: OUTCOME_LEADS sends LEAD and OUTCOME_SALES
            // sends PURCHASE. The object is serialized to a JSON string because form fields carry
            // only flat strings.
            if (!string.IsNullOrEmpty(pixelId))
                campFields["promoted_object"] = JsonSerializer.Serialize(new {
                    pixel_id    = pixelId,
                    custom_event_type = dto.Campaign.Objective == "OUTCOME_LEADS" ? "LEAD" : "PURCHASE"
                });
        }

        // The id in the reply is required and becomes the ad set's parent. Later failures throw
        // with a step prefix, but objects already created are left on the account; nothing is
        // rolled back.
        var campResp = await http.PostAsync($"{Graph}/{acId}/campaigns", Form(campFields));
        var campBody = await campResp.Content.ReadAsStringAsync();
        if (!campResp.IsSuccessStatusCode) throw new Exception("Campaign: " + MetaError(campBody));
        var campaignId = JsonDocument.Parse(campBody).RootElement.GetProperty("id").GetString()!;

        // Step 2: Ad Set
        // billing_event and optimization_goal must be valid for the chosen objective.
        (string billing, string optimization) = dto.Campaign.Objective switch {
            "OUTCOME_TRAFFIC"    => ("IMPRESSIONS", "LINK_CLICKS"),
            "OUTCOME_ENGAGEMENT" => ("IMPRESSIONS", "POST_ENGAGEMENT"),
            "OUTCOME_LEADS"      => ("IMPRESSIONS", "LEAD_GENERATION"),
            "OUTCOME_SALES"      => ("IMPRESSIONS", "OFFSITE_CONVERSIONS"),
            "OUTCOME_AWARENESS"  => ("IMPRESSIONS", "REACH"),
            _                    => ("IMPRESSIONS", "REACH"),
        };

        // The switch above always bills on impressions and picks the optimization goal; any
        // objective it does not list falls back to REACH. In targeting, Gender 0 sends an empty
        // genders array and any other value sends one element, so Gender 2 gives [2]. Countries
        // and the age limits pass straight through.
        var targeting = JsonSerializer.Serialize(new {
            geo_locations = new { countries = dto.AdSet.Countries },
            age_min       = dto.AdSet.AgeMin,
            age_max       = dto.AdSet.AgeMax,
            genders       = dto.AdSet.Gender == 0 ? Array.Empty<int>() : new[] { dto.AdSet.Gender },
        });

        // daily_budget is sent in minor currency units, so 25.50 becomes 2550. The cast to long
        // drops any leftover fraction instead of rounding it.
        var adSetFields = new Dictionary<string, string> {
            ["name"]             = dto.AdSet.Name,
            ["campaign_id"]      = campaignId,
            ["daily_budget"]     = ((long)(dto.AdSet.DailyBudget * 100)).ToString(),
            ["billing_event"]    = billing,
            ["optimization_goal"]= optimization,
            ["bid_strategy"]     = "LOWEST_COST_WITHOUT_CAP",  // v21.0 requires explicit bid strategy
            ["targeting"]        = targeting,
            ["status"]           = "PAUSED",
            ["access_token"]     = token,
        };
        // Start and end times are added only when non-empty, and then sent as the caller's
        // strings.
        if (!string.IsNullOrEmpty(dto.AdSet.StartTime)) adSetFields["start_time"] = dto.AdSet.StartTime!;
        if (!string.IsNullOrEmpty(dto.AdSet.EndTime))   adSetFields["end_time"]   = dto.AdSet.EndTime!;

        // If this fails, the paused campaign from step 1 remains.
        var adSetResp = await http.PostAsync($"{Graph}/{acId}/adsets", Form(adSetFields));
        var adSetBody = await adSetResp.Content.ReadAsStringAsync();
        if (!adSetResp.IsSuccessStatusCode) throw new Exception("AdSet: " + MetaError(adSetBody));
        var adSetId = JsonDocument.Parse(adSetBody).RootElement.GetProperty("id").GetString()!;

        // Step 3: Upload image — use PAGE access token so Facebook grants pages_read_engagement scope
        var pageToken = dto.Creative.PageAccessToken ?? token;
        // Without a page token, the user token is used for upload, creative and ad. The image is
        // sent as base64 text in the 'bytes' field.
        var imgResp = await http.PostAsync($"{Graph}/{acId}/adimages", Form(new Dictionary<string, string> {
            ["bytes"]        = dto.Creative.ImageBase64,
            ["access_token"] = pageToken,
        }));
        var imgBody = await imgResp.Content.ReadAsStringAsync();
        if (!imgResp.IsSuccessStatusCode) throw new Exception("Image upload: " + MetaError(imgBody));
        var imgJson    = JsonDocument.Parse(imgBody).RootElement;
        // 'images' is an object keyed per uploaded image. The first entry's hash is what the
        // creative references, and an empty object makes First() throw.
        var images     = imgJson.GetProperty("images");
        var firstImage = images.EnumerateObject().First().Value;
        var imageHash  = firstImage.GetProperty("hash").GetString()!;

        // Step 4: Create ad creative — use PAGE access token for the same scope reason
        var objectStorySpec = JsonSerializer.Serialize(new {
            page_id           = dto.PageId,
            link_data         = new {
                image_hash  = imageHash,
                link        = dto.Creative.Link,
                message     = dto.Creative.Message,
                name        = dto.Creative.Headline ?? dto.Creative.Name,
                description = dto.Creative.Description ?? "",
                call_to_action = new { type = dto.Creative.CallToAction ?? "LEARN_MORE" },
            }
        });

        // In the spec above, the headline falls back to the creative name, the description to an
        // empty string and the call to action to LEARN_MORE. page_id comes from dto.PageId,
        // whichever token is sent.
        var creativeResp = await http.PostAsync($"{Graph}/{acId}/adcreatives", Form(new Dictionary<string, string> {
            ["name"]              = dto.Creative.Name,
            ["object_story_spec"] = objectStorySpec,
            ["access_token"]      = pageToken,
        }));
        var creativeBody = await creativeResp.Content.ReadAsStringAsync();
        if (!creativeResp.IsSuccessStatusCode) throw new Exception("Creative: " + MetaError(creativeBody));
        // This creative ID and the ad set ID from step 2 are the two links the ad needs. The ad's
        // name is the creative name plus " Ad", so "Spring" gives "Spring Ad".
        var creativeId = JsonDocument.Parse(creativeBody).RootElement.GetProperty("id").GetString()!;

        // Step 5: Create Ad
        var adResp = await http.PostAsync($"{Graph}/{acId}/ads", Form(new Dictionary<string, string> {
            ["name"]        = dto.Creative.Name + " Ad",
            ["adset_id"]    = adSetId,
            ["creative"]    = JsonSerializer.Serialize(new { creative_id = creativeId }),
            ["status"]      = "PAUSED",
            ["access_token"]= pageToken,
        }));
        var adBody = await adResp.Content.ReadAsStringAsync();
        if (!adResp.IsSuccessStatusCode) throw new Exception("Ad: " + MetaError(adBody));
        var adId = JsonDocument.Parse(adBody).RootElement.GetProperty("id").GetString()!;

        _log.LogInformation("Meta full campaign created: campaign={C} adSet={A} creative={R} ad={D}", campaignId, adSetId, creativeId, adId);
        // Nothing is written to the database; the IDs exist only in this returned object.
        return new { campaignId, adSetId, creativeId, adId, imageHash };
    }

    // ── Status toggle ─────────────────────────────────────────────────────────
    public async Task<object> UpdateStatusAsync(string objectId, string status)
    {
        var token = await GetTokenAsync();
        // The status is posted as given to the object's own node, so the same call serves
        // campaigns, ad sets and ads.
        var resp  = await Http().PostAsync(
            $"{Graph}/{Seg(objectId)}",
            Form(new Dictionary<string, string> { ["status"] = status, ["access_token"] = token }));
        var body  = await resp.Content.ReadAsStringAsync();
        // The reply body is read only to build an error message; success returns a fixed object.
        if (!resp.IsSuccessStatusCode) throw new Exception(MetaError(body));
        return new { success = true };
    }

    // ── Delete ────────────────────────────────────────────────────────────────
    public async Task<object> DeleteObjectAsync(string objectId)
    {
        var token = await GetTokenAsync();
        // The token goes in the query string because this request has no form body.
        var resp  = await Http().DeleteAsync($"{Graph}/{Seg(objectId)}?access_token={token}");
        var body  = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new Exception(MetaError(body));
        // deletedId echoes the input, not a value from the reply.
        return new { success = true, deletedId = objectId };
    }

    // ── Rename ────────────────────────────────────────────────────────────────
    public async Task<object> RenameObjectAsync(string objectId, string name)
    {
        var token = await GetTokenAsync();
        // Same form-post-to-node pattern as UpdateStatusAsync, changing only the name field.
        var resp  = await Http().PostAsync(
            $"{Graph}/{Seg(objectId)}",
            Form(new Dictionary<string, string> { ["name"] = name, ["access_token"] = token }));
        var body  = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new Exception(MetaError(body));
        return new { success = true };
    }

    // ── Duplicate campaign ────────────────────────────────────────────────────
    public async Task<object> DuplicateCampaignAsync(string campaignId)
    {
        var token = await GetTokenAsync();
        // The campaign is copied through its copies edge with status_option PAUSED, matching the
        // paused state used in CreateFullCampaignAsync.
        var resp  = await Http().PostAsync(
            $"{Graph}/{Seg(campaignId)}/copies",
            Form(new Dictionary<string, string> { ["deep_copy"] = "true", ["status_option"] = "PAUSED", ["access_token"] = token }));
        var body  = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new Exception(MetaError(body));
        // Returns the raw root element of the reply unprojected, so the caller gets whatever shape
        // the API sends.
        return JsonDocument.Parse(body).RootElement;
    }

    // ── Insights ──────────────────────────────────────────────────────────────
    public async Task<object> GetInsightsAsync(string adAccountId, string since, string until, string? level)
    {
        var token      = await GetTokenAsync();
        // since and until become one JSON object such as {"since":…,"until":…}, escaped as a
        // single query value. The date strings are not checked here.
        var timeRange  = Uri.EscapeDataString(JsonSerializer.Serialize(new { since, until }));
        // level is escaped and appended only when supplied; otherwise no level parameter is sent.
        var url        = $"{Graph}/{ActId(adAccountId)}/insights" +
                         $"?fields=impressions,reach,clicks,spend" +
                         (level is null ? "" : $"&level={Uri.EscapeDataString(level)}") +
                         $"&time_range={timeRange}&access_token={token}";
        var resp       = await Http().GetAsync(url);
        var body       = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new Exception(MetaError(body));
        var data       = JsonDocument.Parse(body).RootElement.GetProperty("data");
        // Returns the raw 'data' array element with no defaults, unlike the listing methods.
        return data;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────
    private static FormUrlEncodedContent Form(Dictionary<string, string> fields) => new(fields);

    /// <summary>
    /// Condenses an error body for exception text. If the JSON has an 'error' object, its message,
    /// error_user_msg and error_subcode are joined with " | ", skipping empty ones. A message "Bad"
    /// with subcode 100 gives "Bad | 100".
    /// </summary>
    private static string MetaError(string json)
    {
        // Parse failures are swallowed, so a non-JSON body such as an HTML page falls through to
        // the raw-text fallback.
        try
        {
            var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var e))
            {
                var message     = e.TryGetProperty("message",           out var m)  ? m.GetString()   : "";
                var userMsg     = e.TryGetProperty("error_user_msg",    out var um) ? um.GetString()  : "";
                var errorSub    = e.TryGetProperty("error_subcode",     out var sc) ? sc.ToString()   : "";
                // error_subcode uses ToString, so a numeric code still joins as text. If all three
                // parts are empty, the result is an empty string, not the raw body.
                var parts = new[] { message, userMsg, errorSub }.Where(s => !string.IsNullOrEmpty(s));
                return string.Join(" | ", parts);
            }
        }
        catch { }
        // Used for JSON without 'error' and for unparseable bodies: the first 400 characters of
        // the raw text.
        return json[..Math.Min(json.Length, 400)];
    }
}
