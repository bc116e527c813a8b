// Stand-in for the Meta Marketing API of graph.facebook.com as MetaAdsService calls it: the token user's ad
// accounts (me/adaccounts) with their pixels; campaigns, ad sets, ad images (bytes -> hash), ad creatives and
// ads created under an account; the campaign and ad set edges (adsets, ads) with nested creative and insights;
// name and status updates; deletes (with everything under the object); deep campaign copies; and account
// insights computed from what delivered: an ad delivers on each day it was ACTIVE under an ACTIVE ad set and
// campaign, within the ad set's schedule, spending the ad set's daily budget (shared by the ads delivering that
// day) at a CPM of 4 in the account's currency. Reads need ads_read, writes ads_management.
// Registered on the GraphStore; seeded from the "metaAds" section (adAccounts with their user and pixels).
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PlatformStub;

public static class GraphAds
{
    private static readonly string[] Objectives =
        ["OUTCOME_AWARENESS", "OUTCOME_TRAFFIC", "OUTCOME_ENGAGEMENT", "OUTCOME_LEADS", "OUTCOME_SALES", "OUTCOME_APP_PROMOTION"];
    private static readonly string[] Statuses = ["ACTIVE", "PAUSED", "ARCHIVED", "DELETED"];

    public static void Register(GraphStore s)
    {
        var delivery = new Delivery(s);
        void Read(string type, string edge, GraphHandler h) => s.OnGet(type, edge, (c, n) => c.Need("ads_read") ?? h(c, n));
        void Write(string type, string edge, GraphHandler h) => s.OnPost(type, edge, (c, n) => delivery.Settled(n, c.Need("ads_management") ?? h(c, n)));

        Read("user", "adaccounts", (c, user) => s.List(c, s.Children(user.Id, "adaccount").OrderBy(a => a.Seq)));
        Read("adaccount", "adspixels", (c, acc) => s.List(c, s.Children(acc.Id, "adspixel").OrderBy(p => p.Seq)));
        Read("adaccount", "campaigns", (c, acc) => s.List(c, s.Children(acc.Id, "campaign")));
        Read("adaccount", "insights", (c, acc) => delivery.Report(c, acc));
        Read("campaign", "adsets", (c, campaign) => s.List(c, s.Children(campaign.Id, "adset")));
        Read("campaign", "ads", (c, campaign) => s.List(c, s.Children(campaign.Id, "adset").SelectMany(a => s.Children(a.Id, "ad"))));
        Read("adset", "ads", (c, adset) => s.List(c, s.Children(adset.Id, "ad")));

        Write("adaccount", "campaigns", (c, acc) => CreateCampaign(s, c, acc));
        Write("adaccount", "adsets", (c, acc) => CreateAdSet(s, c, acc));
        Write("adaccount", "adimages", (c, acc) => CreateImage(s, c, acc));
        Write("adaccount", "adcreatives", (c, acc) => CreateCreative(s, c, acc));
        Write("adaccount", "ads", (c, acc) => CreateAd(s, c, acc));
        Write("campaign", "copies", (c, campaign) => Copy(s, c, campaign));

        foreach (var type in new[] { "campaign", "adset", "ad" })
        {
            Write(type, "", (c, n) => Update(c, n));
            s.OnDelete(type, (c, n) =>
            {
                var account = AccountOf(s, n)!;
                if (c.Need("ads_management") is { } denied) return denied;
                s.Remove(n.Id);
                return delivery.Settled(account, Results.Json(new { success = true }));
            });
            s.Field(type, "effective_status", (_, n, _) => Effective(s, n));
        }
        foreach (var type in new[] { "adset", "ad" })
            s.Field(type, "insights", (_, n, f) => delivery.Nested(n, f.Sub));
        s.Field("ad", "creative", (c, ad, f) => s.Get(ad.Str("creative_id")) is { } creative ? s.Render(c, creative, f.Sub ?? FieldSpec.Parse("id")) : null);
        s.Field("adcreative", "thumbnail_url", (_, creative, _) => s.Get($"{creative.Str("account_id")}:{creative.Str("image_hash")}")?.Str("url"));
    }

    public static void Seed(GraphStore s)
    {
        foreach (var a in (s.World.Section("metaAds")["adAccounts"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var id = (string)a["id"]!;
            var account = s.Add("adaccount", (string)a["user"]!, new JsonObject
            {
                ["account_id"] = id["act_".Length..], ["name"] = a["name"]?.DeepClone(), ["currency"] = a["currency"]?.DeepClone(),
                ["account_status"] = a["account_status"]?.DeepClone(),
            }, id);
            foreach (var pixel in (a["pixels"] as JsonArray ?? []).OfType<JsonObject>())
                s.Add("adspixel", account.Id, new JsonObject { ["name"] = pixel["name"]?.DeepClone() }, (string)pixel["id"]!);
        }
    }

    // ----- creation -----

    private static IResult CreateCampaign(GraphStore s, GraphCall c, GraphNode account)
    {
        if (Missing(c, "name", "objective", "special_ad_categories") is { } missing) return missing;
        if (!Objectives.Contains(c["objective"]))
            return GraphStore.Error(100, $"(#100) Param objective must be one of {{{string.Join(", ", Objectives)}}}");
        if (Json(c["special_ad_categories"]) is not JsonArray categories)
            return GraphStore.Error(100, "(#100) Param special_ad_categories must be a JSON array");
        var status = c["status"] ?? "PAUSED";
        if (status is not ("ACTIVE" or "PAUSED")) return GraphStore.Error(100, "(#100) Param status must be one of {ACTIVE, PAUSED}");
        var fields = Fields(account, c, "name", "objective");
        fields["status"] = status;
        fields["special_ad_categories"] = categories;
        if (c["is_adset_budget_sharing_enabled"] is { } sharing) fields["is_adset_budget_sharing_enabled"] = sharing == "true";
        if (c["promoted_object"] is { } raw)
        {
            if (Json(raw) is not JsonObject promoted) return GraphStore.Error(100, "(#100) Param promoted_object must be a JSON object");
            if (promoted["pixel_id"] is { } pixel && Own(s, pixel.ToString(), "adspixel", account.Id) is null)
                return GraphStore.Error(100, $"(#100) promoted_object.pixel_id {pixel} is not a pixel of this ad account");
            fields["promoted_object"] = promoted;
        }
        return Created(s.Add("campaign", account.Id, fields, app: c.AppId));
    }

    private static IResult CreateAdSet(GraphStore s, GraphCall c, GraphNode account)
    {
        if (Missing(c, "name", "campaign_id", "daily_budget", "billing_event", "optimization_goal", "targeting") is { } missing) return missing;
        var campaign = Own(s, c["campaign_id"], "campaign", account.Id);
        if (campaign is null) return GraphStore.Error(100, $"(#100) Param campaign_id {c["campaign_id"]} is not a campaign of this ad account");
        if (!long.TryParse(c["daily_budget"], out var budget) || budget <= 0)
            return GraphStore.Error(100, "(#100) Param daily_budget must be a positive integer (minor units of the account currency)");
        if (Json(c["targeting"]) is not JsonObject targeting || targeting["geo_locations"] is not JsonObject)
            return GraphStore.Error(100, "(#100) Param targeting must be a JSON object with geo_locations");
        var start = DateTime.UtcNow;
        DateTime? end = null;
        if (c["start_time"] is { } st && !TryTime(st, out start)) return GraphStore.Error(100, "(#100) Param start_time must be a valid time");
        if (c["end_time"] is { } et)
        {
            if (!TryTime(et, out var e)) return GraphStore.Error(100, "(#100) Param end_time must be a valid time");
            if (e <= start) return GraphStore.Error(100, "(#100) end_time must be after start_time");
            end = e;
        }
        var status = c["status"] ?? "ACTIVE";
        if (!Statuses.Contains(status)) return BadStatus();
        var fields = Fields(account, c, "name", "billing_event", "optimization_goal", "bid_strategy");
        fields["campaign_id"] = campaign.Id;
        fields["daily_budget"] = budget.ToString(CultureInfo.InvariantCulture);
        fields["targeting"] = targeting;
        fields["start_time"] = GraphStore.Time(start);
        if (end is not null) fields["end_time"] = GraphStore.Time(end.Value);
        fields["status"] = status;
        return Created(s.Add("adset", campaign.Id, fields, app: c.AppId));
    }

    /// An image from base64 `bytes`: kept under the account as "{account_id}:{hash}", answered by its name "bytes".
    private static IResult CreateImage(GraphStore s, GraphCall c, GraphNode account)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(c["bytes"] ?? ""); } catch (FormatException) { bytes = []; }
        var type = bytes.AsSpan().StartsWith((byte[])[0xFF, 0xD8, 0xFF]) ? "image/jpeg"
            : bytes.AsSpan().StartsWith((byte[])[0x89, (byte)'P', (byte)'N', (byte)'G']) ? "image/png" : null;
        if (type is null) return GraphStore.Error(100, "(#100) Param bytes must be a base64-encoded JPEG or PNG image");
        var hash = Convert.ToHexStringLower(MD5.HashData(bytes));
        var url = s.Keep((bytes, type));
        s.Add("adimage", account.Id, new JsonObject { ["hash"] = hash, ["url"] = url }, $"{account.Str("account_id")}:{hash}", c.AppId);
        return Results.Json(new JsonObject { ["images"] = new JsonObject { ["bytes"] = new JsonObject { ["hash"] = hash, ["url"] = url } } });
    }

    private static IResult CreateCreative(GraphStore s, GraphCall c, GraphNode account)
    {
        if (Missing(c, "object_story_spec") is { } missing) return missing;
        if (Json(c["object_story_spec"]) is not JsonObject spec) return GraphStore.Error(100, "(#100) Param object_story_spec must be a JSON object");
        var page = s.Get(spec["page_id"]?.ToString());
        if (page?.Type != "page" || !s.Reaches(c.Caller.UserId, page))
            return GraphStore.Error(100, "(#100) object_story_spec.page_id must be a Page that the user manages");
        var fields = Fields(account, c, "name");
        fields["object_story_spec"] = spec;
        if (spec["link_data"] is JsonObject link)
        {
            if (!Uri.TryCreate(link["link"]?.ToString(), UriKind.Absolute, out var url) || !url.Scheme.StartsWith("http"))
                return GraphStore.Error(100, "(#100) object_story_spec.link_data.link must be a URL");
            if (link["image_hash"]?.ToString() is { } hash)
            {
                if (Own(s, $"{account.Str("account_id")}:{hash}", "adimage", account.Id) is null)
                    return GraphStore.Error(100, $"(#100) Image with hash {hash} is not in this ad account");
                fields["image_hash"] = hash;
            }
        }
        return Created(s.Add("adcreative", account.Id, fields, app: c.AppId));
    }

    private static IResult CreateAd(GraphStore s, GraphCall c, GraphNode account)
    {
        if (Missing(c, "name", "adset_id", "creative") is { } missing) return missing;
        var adset = s.Get(c["adset_id"]);
        if (adset?.Type != "adset" || AccountOf(s, adset) != account)
            return GraphStore.Error(100, $"(#100) Param adset_id {c["adset_id"]} is not an ad set of this ad account");
        var creativeId = (Json(c["creative"]) as JsonObject)?["creative_id"]?.ToString();
        if (Own(s, creativeId, "adcreative", account.Id) is null)
            return GraphStore.Error(100, "(#100) Param creative must be {\"creative_id\": a creative of this ad account}");
        var status = c["status"] ?? "ACTIVE";
        if (!Statuses.Contains(status)) return BadStatus();
        var fields = Fields(account, c, "name");
        fields["adset_id"] = adset.Id;
        fields["campaign_id"] = adset.Str("campaign_id");
        fields["creative_id"] = creativeId;
        fields["status"] = status;
        return Created(s.Add("ad", adset.Id, fields, app: c.AppId));
    }

    // ----- changes -----

    private static IResult Update(GraphCall c, GraphNode node)
    {
        // Only name and status can be changed on a campaign, ad set or ad here, and any other
        // parameter such as daily_budget or end_time is refused with error 100, whereas the
        // Marketing API accepts updates to those fields.
        if (c.Args.Keys.FirstOrDefault(k => k is not ("name" or "status" or "access_token")) is { } other)
            return GraphStore.Error(100, $"(#100) Param {other} cannot be changed here");
        if (c["status"] is { } status && !Statuses.Contains(status)) return BadStatus();
        if (c["name"] is "") return GraphStore.Error(100, "(#100) Param name must be non-empty");
        foreach (var key in new[] { "name", "status" })
            if (c[key] is { } value) node.Fields[key] = value;
        return Results.Json(new { success = true });
    }

    /// A copy of the campaign ("... - Copy"), with copies of its ad sets and ads when deep_copy=true.
    private static IResult Copy(GraphStore s, GraphCall c, GraphNode campaign)
    {
        var option = c["status_option"] ?? "PAUSED";
        if (option is not ("ACTIVE" or "PAUSED" or "INHERITED_FROM_SOURCE"))
            return GraphStore.Error(100, "(#100) Param status_option must be one of {ACTIVE, PAUSED, INHERITED_FROM_SOURCE}");
        var ids = new JsonArray();
        GraphNode Clone(GraphNode n, string parent, Action<JsonObject> change)
        {
            var fields = (JsonObject)n.Fields.DeepClone();
            if (option != "INHERITED_FROM_SOURCE") fields["status"] = option;
            fields["created_time"] = GraphStore.Time(DateTime.UtcNow);
            change(fields);
            var copy = s.Add(n.Type, parent, fields, app: c.AppId);
            ids.Add(new JsonObject { ["ad_object_type"] = n.Type == "adset" ? "ad_set" : n.Type, ["source_id"] = n.Id, ["copied_id"] = copy.Id });
            return copy;
        }
        var copied = Clone(campaign, campaign.Parent!, f => f["name"] = campaign.Str("name") + " - Copy");
        if (c["deep_copy"] == "true")
            foreach (var adset in s.Children(campaign.Id, "adset").OrderBy(a => a.Seq))
            {
                var adsetCopy = Clone(adset, copied.Id, f => f["campaign_id"] = copied.Id);
                foreach (var ad in s.Children(adset.Id, "ad").OrderBy(a => a.Seq))
                    Clone(ad, adsetCopy.Id, f => { f["adset_id"] = adsetCopy.Id; f["campaign_id"] = copied.Id; });
            }
        return Results.Json(new JsonObject { ["copied_campaign_id"] = copied.Id, ["ad_object_ids"] = ids });
    }

    // ----- helpers -----

    /// ACTIVE only when the object and everything above it is ACTIVE.
    private static string? Effective(GraphStore s, GraphNode n)
    {
        // This yields only the object's own status, CAMPAIGN_PAUSED, ADSET_PAUSED or ACTIVE,
        // because there is no ad review here; states that the Marketing API also reports, such as
        // PENDING_REVIEW, DISAPPROVED or IN_PROCESS, never appear.
        var own = n.Str("status");
        if (own != "ACTIVE") return own;
        if (n.Type != "campaign" && s.Get(n.Str("campaign_id"))?.Str("status") != "ACTIVE") return "CAMPAIGN_PAUSED";
        if (n.Type == "ad" && s.Get(n.Str("adset_id"))?.Str("status") != "ACTIVE") return "ADSET_PAUSED";
        return "ACTIVE";
    }

    private static GraphNode? AccountOf(GraphStore s, GraphNode? n)
    {
        while (n is not null && n.Type != "adaccount") n = s.Get(n.Parent);
        return n;
    }

    private static GraphNode? Own(GraphStore s, string? id, string type, string parent) =>
        s.Get(id) is { } n && n.Type == type && n.Parent == parent ? n : null;

    private static JsonObject Fields(GraphNode account, GraphCall c, params string[] copied)
    {
        var fields = new JsonObject { ["account_id"] = account.Str("account_id"), ["created_time"] = GraphStore.Time(DateTime.UtcNow) };
        foreach (var key in copied)
            if (c[key] is { } value) fields[key] = value;
        return fields;
    }

    private static IResult? Missing(GraphCall c, params string[] names) =>
        names.FirstOrDefault(n => string.IsNullOrEmpty(c[n])) is { } name ? GraphStore.Error(100, $"(#100) The parameter {name} is required") : null;

    private static IResult BadStatus() => GraphStore.Error(100, "(#100) Param status must be one of {ACTIVE, PAUSED, ARCHIVED, DELETED}");

    private static IResult Created(GraphNode n) => Results.Json(new { id = n.Id });

    private static JsonNode? Json(string? text)
    {
        try { return text is null ? null : JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }

    /// ISO 8601 or a unix timestamp.
    private static bool TryTime(string text, out DateTime time)
    {
        if (long.TryParse(text, out var unix)) { time = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime; return true; }
        var ok = DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t);
        time = t.UtcDateTime;
        return ok;
    }

    // ----- delivery and insights -----

    private sealed class Delivery(GraphStore s)
    {
        private sealed class Spells
        {
            public DateOnly? Since;                       // delivering now, since that day
            public readonly HashSet<DateOnly> Days = [];  // days of earlier spells
        }

        private static readonly string[] Metrics = ["impressions", "reach", "clicks", "spend", "cpc", "cpm", "ctr"];
        private readonly Dictionary<string, Spells> _ads = [];

        private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);

        /// After a change under an account: opens or closes the delivery spell of each of its ads.
        public IResult Settled(GraphNode node, IResult result)
        {
            if (AccountOf(s, node) is not { } account) return result;
            foreach (var ad in Ads(account))
            {
                if (!_ads.TryGetValue(ad.Id, out var spells)) _ads[ad.Id] = spells = new Spells();
                var live = Effective(s, ad) == "ACTIVE";
                if (live) spells.Since ??= Today;
                else if (spells.Since is { } since)
                {
                    for (var d = since; d <= Today; d = d.AddDays(1)) spells.Days.Add(d);
                    spells.Since = null;
                }
            }
            return result;
        }

        /// act_X/insights: one row per object of `level` that delivered within time_range (default: the last 30 days).
        public IResult Report(GraphCall c, GraphNode account)
        {
            var level = c["level"] ?? "account";
            if (level is not ("account" or "campaign" or "adset" or "ad"))
                return GraphStore.Error(100, "(#100) Param level must be one of {ad, adset, campaign, account}");
            var fields = c.Fields.Select(f => f.Name).ToList();
            // Only these seven metrics are accepted in fields, and any other field is refused,
            // including ones that the Marketing API's insights edge offers, such as frequency or
            // actions.
            if (fields.FirstOrDefault(f => !Metrics.Contains(f)) is { } bad) return GraphStore.Error(100, $"(#100) {bad} is not valid for fields param");
            var (from, to) = Last30Days();
            if (c["time_range"] is { } raw)
            {
                var range = Json(raw) as JsonObject;
                if (!DateOnly.TryParseExact(range?["since"]?.ToString(), "yyyy-MM-dd", out from)
                    || !DateOnly.TryParseExact(range?["until"]?.ToString(), "yyyy-MM-dd", out to) || to < from)
                    return GraphStore.Error(100, "(#100) Param time_range must be {\"since\":\"YYYY-MM-DD\",\"until\":\"YYYY-MM-DD\"}, since not after until");
            }
            // Breakdowns and time_increment are not supported, so each level gives one total row
            // per object over the whole range, whereas the Marketing API can split rows by day or
            // by breakdown.
            var rows = Spent(account, from, to)
                .GroupBy(x => level switch { "ad" => x.Ad.Id, "adset" => x.Ad.Str("adset_id"), "campaign" => x.Ad.Str("campaign_id"), _ => account.Id })
                .Select(g => (JsonNode)Row(g.Sum(x => x.Spend), fields, from, to));
            return Results.Json(new JsonObject { ["data"] = new JsonArray(rows.ToArray()) });
        }

        /// The insights field of an ad set or ad: the last 30 days (Graph's default), empty without delivery.
        public JsonNode Nested(GraphNode node, IReadOnlyList<FieldSpec>? sub)
        {
            var (from, to) = Last30Days();
            var spend = Spent(AccountOf(s, node)!, from, to).Where(x => x.Ad.Id == node.Id || x.Ad.Str("adset_id") == node.Id).Sum(x => x.Spend);
            var fields = sub?.Select(f => f.Name).Where(Metrics.Contains).ToList() ?? ["impressions", "spend"];
            return new JsonObject { ["data"] = spend > 0 ? new JsonArray(Row(spend, fields, from, to)) : new JsonArray() };
        }

        private static (DateOnly, DateOnly) Last30Days() => (Today.AddDays(-30), Today.AddDays(-1));

        private IEnumerable<GraphNode> Ads(GraphNode account) => s.Children(account.Id, "campaign")
            .SelectMany(c => s.Children(c.Id, "adset")).SelectMany(a => s.Children(a.Id, "ad"));

        /// Each ad's spend per delivered day in the range: its ad set's daily budget shared by the ads delivering that day.
        private IEnumerable<(GraphNode Ad, decimal Spend)> Spent(GraphNode account, DateOnly from, DateOnly to)
        {
            foreach (var adset in s.Children(account.Id, "campaign").SelectMany(c => s.Children(c.Id, "adset")))
            {
                // Every currency is divided by 100, whereas the Marketing API uses each currency's
                // own offset, which is 1 for currencies without minor units such as JPY.
                var budget = long.Parse(adset.Str("daily_budget")!) / 100m;
                var first = DateOnly.Parse(adset.Str("start_time")![..10]);
                var last = adset.Str("end_time") is { } end ? DateOnly.Parse(end[..10]) : DateOnly.MaxValue;
                var days = s.Children(adset.Id, "ad").Select(ad => (Ad: ad, Days: Days(ad).Where(d => d >= from && d <= to && d >= first && d <= last).ToHashSet())).ToList();
                foreach (var day in days.SelectMany(d => d.Days).Distinct())
                {
                    var delivering = days.Where(d => d.Days.Contains(day)).ToList();
                    // On each day that any ad delivers, spend is the ad set's whole daily budget
                    // split evenly among the ads delivering that day; for example, a daily_budget
                    // of 5000 with two ads delivering gives 25.00 each. The Marketing API instead
                    // reports spend measured from auction delivery.
                    foreach (var (ad, _) in delivering) yield return (ad, budget / delivering.Count);
                }
            }
        }

        private IEnumerable<DateOnly> Days(GraphNode ad)
        {
            if (!_ads.TryGetValue(ad.Id, out var spells)) yield break;
            foreach (var d in spells.Days) yield return d;
            if (spells.Since is { } since)
                for (var d = since; d <= Today; d = d.AddDays(1)) yield return d;
        }

        private static JsonObject Row(decimal spend, List<string> fields, DateOnly from, DateOnly to)
        {
            // Metrics follow fixed ratios rather than measured delivery: 250 impressions per unit
            // of spend (a CPM of 4), one click per 100 impressions, and reach equal to three
            // quarters of impressions. For example, a spend of 25.00 gives 6250 impressions, 62
            // clicks and a reach of 4687.
            var impressions = (long)(spend * 250);
            var clicks = impressions / 100;
            var values = new Dictionary<string, string?>
            {
                ["impressions"] = impressions.ToString(CultureInfo.InvariantCulture),
                ["reach"] = (impressions * 3 / 4).ToString(CultureInfo.InvariantCulture),
                ["clicks"] = clicks.ToString(CultureInfo.InvariantCulture),
                ["spend"] = spend.ToString("F2", CultureInfo.InvariantCulture),
                ["cpc"] = clicks > 0 ? (spend / clicks).ToString("0.######", CultureInfo.InvariantCulture) : null,
                ["cpm"] = impressions > 0 ? (spend * 1000 / impressions).ToString("0.######", CultureInfo.InvariantCulture) : null,
                ["ctr"] = impressions > 0 ? (clicks * 100m / impressions).ToString("0.######", CultureInfo.InvariantCulture) : null,
            };
            var row = new JsonObject();
            foreach (var f in fields)
                if (values[f] is { } v) row[f] = v;
            row["date_start"] = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            row["date_stop"] = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return row;
        }
    }
}
