// Stand-in for the TikTok Business API (business-api.tiktok.com open_api/v1.3) as TikTokAdsService calls it:
// the advertisers a Login Kit token reaches (Access-Token header), campaigns, ad groups, ad images and ads
// created under them, campaign status, and the integrated report computed from what exists. Every answer is
// the Business API's {"code","message","data"}; code 40105 for an unknown token, 40002 for a bad parameter.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PlatformStub;

public sealed class TikTokBusinessHost(World world) : IPlatformHost
{
    private readonly TikTokAds _ads = new(world.Section("tiktokAds"), world.NewId);

    public void Map(IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/open_api/v1.3").RequireHost("business-api.tiktok.com");
        // The stub reads only the Access-Token header and ignores app_id and secret, which the
        // Business API requires on this call.
        g.MapGet("/oauth2/advertiser/get/", (HttpRequest req) => Answer(req, user => _ads.Advertisers(user, Query(req))));
        // All campaigns come back as one page whatever page or page_size asks for, while the
        // Business API pages them, ten by default.
        g.MapGet("/campaign/get/", (HttpRequest req) => Answer(req, user => _ads.Campaigns(user, Query(req))));
        g.MapPost("/campaign/create/", async (HttpRequest req) => { var b = await Body(req); return Answer(req, user => _ads.CreateCampaign(user, b)); });
        g.MapPost("/adgroup/create/", async (HttpRequest req) => { var b = await Body(req); return Answer(req, user => _ads.CreateAdGroup(user, b)); });
        g.MapPost("/ad/create/", async (HttpRequest req) => { var b = await Body(req); return Answer(req, user => _ads.CreateAd(user, b)); });
        g.MapPost("/campaign/status/update/", async (HttpRequest req) => { var b = await Body(req); return Answer(req, user => _ads.UpdateCampaignStatus(user, b)); });
        g.MapPost("/report/integrated/get/", async (HttpRequest req) => { var b = await Body(req); return Answer(req, user => _ads.Report(user, b)); });
        g.MapPost("/file/image/ad/upload/", async (HttpRequest req) =>
        {
            // upload_type is ignored and only a file upload is served; the Business API can also
            // upload an image by URL.
            var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
            var file = form?.Files["image_file"];
            byte[]? bytes = null;
            if (file is not null)
            {
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                bytes = ms.ToArray();
            }
            return Answer(req, user => _ads.UploadImage(user, form?["advertiser_id"].ToString(), file?.FileName, bytes));
        });
    }

    private IResult Answer(HttpRequest req, Func<string, object> work)
    {
        var user = world.SignIn("tiktok").Find(req.Headers["Access-Token"].ToString())?.UserId;
        if (user is null) return Envelope(40105, "Access token is incorrect or has been revoked.", new JsonObject());
        try
        {
            lock (world.Gate) return Envelope(0, "OK", work(user));
        }
        catch (TikTokAds.ApiError e)
        {
            return Envelope(e.Code, e.Message, new JsonObject());
        }
    }

    private static IResult Envelope(int code, string message, object data) =>
        Results.Json(new { code, message, request_id = Guid.NewGuid().ToString("N"), data });

    private static async Task<JsonObject> Body(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    // GET parameters as the JSON body would carry them; list-valued ones (fields) are JSON arrays in the query.
    private static JsonObject Query(HttpRequest req)
    {
        var args = new JsonObject();
        foreach (var (key, value) in req.Query)
        {
            var text = value.ToString();
            try { args[key] = text.StartsWith('[') ? JsonNode.Parse(text) : JsonValue.Create(text); }
            catch (JsonException) { args[key] = text; }
        }
        return args;
    }
}

/// The Business API's world: seeded advertisers (each owned by a TikTok user) and what is created under them.
public sealed class TikTokAds
{
    public sealed class ApiError(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    private record Advertiser(string Id, string Name, string Currency, string Status, string Owner);

    private sealed class Campaign
    {
        public required string Id, AdvertiserId, Name, Objective, BudgetMode;
        public decimal Budget;
        public string Status = "ENABLE";
        public DateTime CreateTime = DateTime.UtcNow;
        public DateOnly? EnabledSince;                 // enabled now, since that day
        public readonly HashSet<DateOnly> Delivered = []; // days of earlier enabled spells
    }

    private record AdGroup(string Id, string CampaignId, string Name, decimal Budget, JsonObject Posted);
    private record Image(string Id, string AdvertiserId, string FileName, string Format, int Size, string Signature);
    private record Ad(string Id, string AdGroupId, string Name, JsonObject Creative, string Status);

    private readonly List<Advertiser> _advertisers;
    private readonly Dictionary<string, Campaign> _campaigns = [];
    private readonly Dictionary<string, AdGroup> _adGroups = [];
    private readonly Dictionary<string, Image> _images = [];
    private readonly Dictionary<string, Ad> _ads = [];
    private readonly Func<string> _newId;

    public TikTokAds(JsonObject seed, Func<string> newId)
    {
        _newId = newId;
        _advertisers = (seed["advertisers"] as JsonArray ?? []).OfType<JsonObject>().Select(a => new Advertiser(
            Str(a["advertiser_id"])!, Str(a["advertiser_name"])!, Str(a["currency"]) ?? "USD",
            Str(a["status"]) ?? "STATUS_ENABLE", Str(a["owner"])!)).ToList();
    }

    private string NewId() => _newId();

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);

    public object Advertisers(string user, JsonObject args)
    {
        var list = _advertisers.Where(a => a.Owner == user).Select(a => Pick(args, new JsonObject
        {
            ["advertiser_id"] = a.Id, ["advertiser_name"] = a.Name, ["currency"] = a.Currency, ["status"] = a.Status,
        }));
        return new JsonObject { ["list"] = new JsonArray([.. list]) };
    }

    public object Campaigns(string user, JsonObject args)
    {
        var adv = Owned(user, args);
        var list = _campaigns.Values.Where(c => c.AdvertiserId == adv.Id).OrderBy(c => c.CreateTime).Select(c => Pick(args, new JsonObject
        {
            ["campaign_id"] = c.Id, ["campaign_name"] = c.Name, ["objective_type"] = c.Objective, ["status"] = c.Status,
            ["budget"] = c.Budget, ["budget_mode"] = c.BudgetMode,
            ["create_time"] = c.CreateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        })).ToList();
        return new JsonObject
        {
            ["list"] = new JsonArray([.. list]),
            ["page_info"] = new JsonObject { ["page"] = 1, ["page_size"] = list.Count, ["total_number"] = list.Count, ["total_page"] = 1 },
        };
    }

    public object CreateCampaign(string user, JsonObject b)
    {
        var adv = Owned(user, b);
        // A positive budget is demanded even when budget_mode is BUDGET_MODE_INFINITE, for which
        // the Business API needs none.
        var c = new Campaign
        {
            Id = NewId(), AdvertiserId = adv.Id, Name = Required(b, "campaign_name"), Objective = Required(b, "objective_type"),
            BudgetMode = Required(b, "budget_mode"), Budget = Budget(b),
        };
        SetStatus(c, Str(b["operation_status"]) ?? "ENABLE");
        _campaigns[c.Id] = c;
        return new JsonObject { ["campaign_id"] = c.Id };
    }

    public object CreateAdGroup(string user, JsonObject b)
    {
        var adv = Owned(user, b);
        var campaignId = Required(b, "campaign_id");
        if (!_campaigns.TryGetValue(campaignId, out var c) || c.AdvertiserId != adv.Id)
            throw new ApiError(40002, $"Campaign {campaignId} does not exist.");
        var name = Required(b, "adgroup_name");
        var budget = Budget(b);
        // Besides the campaign, name, budget and location_ids, the stub checks none of the
        // placement, schedule, optimization or bidding fields the Business API requires for an ad
        // group.
        if ((b["location_ids"] as JsonArray)?.Count is null or 0) throw new ApiError(40002, "location_ids: Missing data for required field.");
        var g = new AdGroup(NewId(), campaignId, name, budget, b.DeepClone().AsObject());
        _adGroups[g.Id] = g;
        return new JsonObject { ["adgroup_id"] = g.Id };
    }

    public object UploadImage(string user, string? advertiserId, string? fileName, byte[]? bytes)
    {
        var adv = Owned(user, new JsonObject { ["advertiser_id"] = advertiserId });
        if (bytes is null || fileName is null) throw new ApiError(40002, "image_file: Missing data for required field.");
        var format = bytes.AsSpan().StartsWith((byte[])[0xFF, 0xD8, 0xFF]) ? "jpeg"
            : bytes.AsSpan().StartsWith((byte[])[0x89, (byte)'P', (byte)'N', (byte)'G']) ? "png"
            : throw new ApiError(40002, "image_file: The image format is not supported, use JPG or PNG.");
        var img = new Image("ad-" + NewId(), adv.Id, fileName, format, bytes.Length, Convert.ToHexStringLower(MD5.HashData(bytes)));
        _images[img.Id] = img;
        return new JsonObject
        {
            ["image_id"] = img.Id, ["file_name"] = img.FileName, ["format"] = img.Format, ["size"] = img.Size, ["signature"] = img.Signature,
        };
    }

    public object CreateAd(string user, JsonObject b)
    {
        var adv = Owned(user, b);
        var adGroupId = Required(b, "adgroup_id");
        if (!_adGroups.TryGetValue(adGroupId, out var g) || _campaigns[g.CampaignId].AdvertiserId != adv.Id)
            throw new ApiError(40002, $"Ad group {adGroupId} does not exist.");
        var creatives = (b["creatives"] as JsonArray)?.OfType<JsonObject>().ToList();
        if (creatives is null or { Count: 0 }) throw new ApiError(40002, "creatives: Missing data for required field.");
        foreach (var cr in creatives)
        {
            Required(cr, "ad_name");
            Required(cr, "ad_text");
            if (!Uri.TryCreate(Str(cr["landing_page_url"]), UriKind.Absolute, out var url) || !url.Scheme.StartsWith("http"))
                throw new ApiError(40002, "landing_page_url: Invalid URL.");
            var images = (cr["image_ids"] as JsonArray)?.Select(Str).ToList() ?? [];
            if (images.Count == 0) throw new ApiError(40002, "image_ids: Missing data for required field.");
            foreach (var id in images)
                if (id is null || !_images.TryGetValue(id, out var img) || img.AdvertiserId != adv.Id)
                    throw new ApiError(40002, $"Image {id} does not exist.");
        }
        var ids = creatives.Select(cr =>
        {
            var ad = new Ad(NewId(), g.Id, Str(cr["ad_name"])!, cr.DeepClone().AsObject(), Str(b["operation_status"]) ?? "ENABLE");
            _ads[ad.Id] = ad;
            return ad.Id;
        }).ToList();
        return new JsonObject { ["ad_id"] = ids[0], ["ad_ids"] = new JsonArray([.. ids.Select(i => JsonValue.Create(i))]) };
    }

    public object UpdateCampaignStatus(string user, JsonObject b)
    {
        var adv = Owned(user, b);
        var status = Required(b, "operation_status");
        // Only ENABLE and DISABLE are taken; the Business API also accepts DELETE here.
        if (status is not ("ENABLE" or "DISABLE")) throw new ApiError(40002, "operation_status: Must be one of ENABLE, DISABLE.");
        var ids = (b["campaign_ids"] as JsonArray)?.Select(Str).ToList();
        if (ids is null or { Count: 0 }) throw new ApiError(40002, "campaign_ids: Missing data for required field.");
        var found = ids.Select(id => id is not null && _campaigns.TryGetValue(id, out var c) && c.AdvertiserId == adv.Id ? c
            : throw new ApiError(40002, $"Campaign {id} does not exist.")).ToList();
        foreach (var c in found) SetStatus(c, status);
        return new JsonObject { ["campaign_ids"] = new JsonArray([.. found.Select(c => JsonValue.Create(c.Id))]) };
    }

    // One row per campaign and day of delivery in the range. A campaign delivers on the days it was enabled,
    // spending its daily budget, capped by the budgets of its ad groups that have ads; impressions at a CPM
    // of 4 in the account's currency, reach three quarters of them, one click per hundred impressions.
    public object Report(string user, JsonObject b)
    {
        var adv = Owned(user, b);
        // Only campaign-level rows are made. The Business API also reports at advertiser, ad group
        // and ad level and requires report_type and dimensions, which the stub ignores, always
        // giving campaign_id and stat_time_day.
        if (Str(b["data_level"]) != "AUCTION_CAMPAIGN")
            throw new ApiError(40002, "data_level: Only AUCTION_CAMPAIGN is reported here.");
        var start = Date(b, "start_date");
        var end = Date(b, "end_date");
        if (end < start) throw new ApiError(40002, "end_date: Must not be earlier than start_date.");
        var metrics = (b["metrics"] as JsonArray)?.Select(Str).ToList() ?? [];
        if (metrics.Count == 0) throw new ApiError(40002, "metrics: Missing data for required field.");
        var unknown = metrics.FirstOrDefault(m => m is not ("impressions" or "reach" or "clicks" or "spend"));
        if (unknown is not null) throw new ApiError(40002, $"metrics: Invalid metric {unknown}.");
        // The page parameter is ignored, so only the first page can ever be fetched, unlike the
        // Business API, which serves any page.
        var pageSize = int.TryParse(Str(b["page_size"]), out var size) && size > 0 ? size : 10;

        var rows = new List<JsonObject>();
        foreach (var c in _campaigns.Values.Where(c => c.AdvertiserId == adv.Id).OrderBy(c => c.CreateTime))
        {
            var adGroupBudgets = _adGroups.Values.Where(g => g.CampaignId == c.Id && _ads.Values.Any(a => a.AdGroupId == g.Id)).Sum(g => g.Budget);
            var spend = Math.Min(c.Budget, adGroupBudgets);
            if (spend <= 0) continue;
            var days = new SortedSet<DateOnly>(c.Delivered);
            for (var d = c.EnabledSince ?? Today.AddDays(1); d <= Today; d = d.AddDays(1)) days.Add(d);
            foreach (var day in days.Where(d => d >= start && d <= end))
            {
                var impressions = (long)(spend * 250);
                var values = new Dictionary<string, string>
                {
                    ["spend"] = spend.ToString("F2", CultureInfo.InvariantCulture),
                    ["impressions"] = impressions.ToString(CultureInfo.InvariantCulture),
                    ["reach"] = (impressions * 3 / 4).ToString(CultureInfo.InvariantCulture),
                    ["clicks"] = (impressions / 100).ToString(CultureInfo.InvariantCulture),
                };
                rows.Add(new JsonObject
                {
                    ["dimensions"] = new JsonObject { ["campaign_id"] = c.Id, ["stat_time_day"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " 00:00:00" },
                    ["metrics"] = new JsonObject(metrics.Select(m => KeyValuePair.Create(m!, (JsonNode?)values[m!]))),
                });
            }
        }
        return new JsonObject
        {
            ["list"] = new JsonArray([.. rows.Take(pageSize)]),
            ["page_info"] = new JsonObject
            {
                ["page"] = 1, ["page_size"] = pageSize, ["total_number"] = rows.Count,
                ["total_page"] = (rows.Count + pageSize - 1) / pageSize,
            },
        };
    }

    private static void SetStatus(Campaign c, string status)
    {
        if (status is not ("ENABLE" or "DISABLE")) throw new ApiError(40002, "operation_status: Must be one of ENABLE, DISABLE.");
        if (status == "ENABLE") c.EnabledSince ??= Today;
        else if (c.EnabledSince is { } since)
        {
            for (var d = since; d <= Today; d = d.AddDays(1)) c.Delivered.Add(d);
            c.EnabledSince = null;
        }
        c.Status = status;
    }

    private Advertiser Owned(string user, JsonObject args)
    {
        var id = Str(args["advertiser_id"]);
        if (string.IsNullOrEmpty(id)) throw new ApiError(40002, "advertiser_id: Missing data for required field.");
        return _advertisers.FirstOrDefault(a => a.Id == id && a.Owner == user)
            ?? throw new ApiError(40002, $"Advertiser {id} does not exist or is not authorized for this access token.");
    }

    // A string or numeric id as text.
    private static string? Str(JsonNode? node) =>
        node is JsonValue v ? (v.TryGetValue(out string? s) ? s : v.ToJsonString()) : null;

    private static string Required(JsonObject args, string name) =>
        Str(args[name]) is { Length: > 0 } s ? s
            : throw new ApiError(40002, $"{name}: Missing data for required field.");

    private static decimal Budget(JsonObject args) =>
        args["budget"] is JsonValue v && v.TryGetValue(out decimal d) && d > 0 ? d
            : throw new ApiError(40002, "budget: Must be greater than 0.");

    private static DateOnly Date(JsonObject args, string name) =>
        DateOnly.TryParseExact(Str(args[name]), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d
            : throw new ApiError(40002, $"{name}: Not a valid date (YYYY-MM-DD).");

    // Keeps only the fields asked for, when the call names them.
    private static JsonObject Pick(JsonObject args, JsonObject item)
    {
        if (args["fields"] is not JsonArray fields) return item;
        var wanted = fields.Select(Str).ToHashSet();
        foreach (var key in item.Select(p => p.Key).Where(k => !wanted.Contains(k)).ToList()) item.Remove(key);
        return item;
    }
}
