// Stand-in for the Google News RSS feeds (news.google.com/rss and rss/headlines/section/topic/{TOPIC})
// and the Google Trends RSS feed (trends.google.com/trending/rss?geo=), built from the "news" seed:
// news items per region and topic, trend items per geo.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PlatformStub;

public sealed class NewsHost(World world) : IPlatformHost
{
    private static readonly XNamespace Ht = "https://trends.google.com/trending/rss";
    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/rss", (HttpRequest req) => News(req, null)).RequireHost("news.google.com");
        app.MapGet("/rss/headlines/section/topic/{topic}", (HttpRequest req, string topic) => News(req, topic)).RequireHost("news.google.com");
        app.MapGet("/trending/rss", Trends).RequireHost("trends.google.com");
    }

    /// Top stories of a region (gl), or the stories of one topic there, newest first.
    private IResult News(HttpRequest req, string? topic)
    {
        // Only gl selects items here. hl fills the channel's language and link, and ceid is copied
        // into the link alone. Google News instead picks its edition from hl, gl and ceid
        // together.
        string gl = req.Query["gl"].FirstOrDefault() ?? "US", hl = req.Query["hl"].FirstOrDefault() ?? "en-US";
        var title = topic is null ? "Top stories - Google News"
            : $"{CultureInfo.InvariantCulture.TextInfo.ToTitleCase(topic.ToLowerInvariant())} - Latest - Google News";
        var channel = new XElement("channel",
            new XElement("generator", "NFE/5.0"),
            new XElement("title", title),
            new XElement("link", $"https://news.google.com/?hl={hl}&gl={gl}&ceid={req.Query["ceid"]}"),
            new XElement("language", hl),
            new XElement("webMaster", "news-webmaster@google.com"),
            new XElement("lastBuildDate", DateTime.UtcNow.ToString("R")),
            new XElement("description", "Google News"));
        lock (world.Gate)
        {
            foreach (var it in Items("items", "region", gl)
                         .Where(i => topic is null || string.Equals((string?)i["topic"], topic, StringComparison.OrdinalIgnoreCase))
                         .OrderByDescending(i => Date(i["published"])))
            {
                string headline = (string?)it["title"] ?? "", link = (string?)it["link"] ?? "", source = (string?)it["source"] ?? "";
                channel.Add(new XElement("item",
                    new XElement("title", $"{headline} - {source}"),
                    new XElement("link", link),
                    new XElement("guid", new XAttribute("isPermaLink", "false"), link),
                    new XElement("pubDate", Date(it["published"]).ToString("R")),
                    new XElement("description", $"<a href=\"{link}\" target=\"_blank\">{headline}</a>&nbsp;&nbsp;<font color=\"#6f6f6f\">{source}</font>"),
                    new XElement("source", new XAttribute("url", (string?)it["sourceUrl"] ?? ""), source)));
            }
        }
        return Rss(new XElement("rss", new XAttribute(XNamespace.Xmlns + "media", "http://search.yahoo.com/mrss/"), new XAttribute("version", "2.0"), channel));
    }

    /// The searches trending in a geo, newest first, each with its news items.
    private IResult Trends(HttpRequest req)
    {
        var geo = req.Query["geo"].FirstOrDefault() ?? "US";
        if (!Regex.IsMatch(geo, "^[A-Za-z]{2}(-[A-Za-z0-9]{1,3})?$"))
            return Results.Content("<!DOCTYPE html><html lang=en><title>Error 400 (Bad Request)!!1</title><p><b>400.</b> That’s an error.", "text/html", statusCode: 400);
        var self = $"https://trends.google.com/trending/rss?geo={geo}";
        var channel = new XElement("channel",
            new XElement("title", "Daily Search Trends"),
            new XElement("description", "Recent searches"),
            new XElement("link", self),
            new XElement(Atom + "link", new XAttribute("href", self), new XAttribute("rel", "self"), new XAttribute("type", "application/rss+xml")));
        lock (world.Gate)
        {
            foreach (var it in Items("trends", "geo", geo).OrderByDescending(i => Date(i["started"])))
            {
                var item = new XElement("item",
                    new XElement("title", (string?)it["title"]),
                    new XElement(Ht + "approx_traffic", (string?)it["traffic"]),
                    new XElement("link", self),
                    new XElement("pubDate", Date(it["started"]).ToString("ddd, dd MMM yyyy HH:mm:ss '+0000'", CultureInfo.InvariantCulture)),
                    new XElement(Ht + "picture", (string?)it["picture"]),
                    new XElement(Ht + "picture_source", (string?)it["pictureSource"]));
                foreach (var n in (it["news"] as JsonArray ?? []).OfType<JsonObject>())
                    item.Add(new XElement(Ht + "news_item",
                        new XElement(Ht + "news_item_title", (string?)n["title"]),
                        n["snippet"] is null ? null : new XElement(Ht + "news_item_snippet", (string?)n["snippet"]),
                        new XElement(Ht + "news_item_url", (string?)n["url"]),
                        new XElement(Ht + "news_item_picture", (string?)n["picture"]),
                        new XElement(Ht + "news_item_source", (string?)n["source"])));
                channel.Add(item);
            }
        }
        return Rss(new XElement("rss", new XAttribute(XNamespace.Xmlns + "atom", Atom), new XAttribute(XNamespace.Xmlns + "ht", Ht),
            new XAttribute("version", "2.0"), channel));
    }

    private IEnumerable<JsonObject> Items(string list, string key, string value) =>
        (world.Section("news")[list] as JsonArray ?? []).OfType<JsonObject>()
            .Where(i => string.Equals((string?)i[key], value, StringComparison.OrdinalIgnoreCase));

    private static DateTime Date(JsonNode? node) =>
        DateTime.TryParse((string?)node, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : DateTime.UnixEpoch;

    private static IResult Rss(XElement rss) =>
        Results.Content(new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), rss).Declaration + "\n" + rss, "application/rss+xml; charset=utf-8");
}
