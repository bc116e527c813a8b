// Stand-in for the Facebook Page and Instagram business objects of graph.facebook.com: users with their
// Pages (profile fields, picture, cover, Page tokens, permissions), Page posts, photos, videos and photo
// stories with summaries and insights, and linked IG users with media containers, media_publish and media.
// Registered on the GraphStore; seeded from the "facebook" section (apps, users > pages > posts/instagram > media).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PlatformStub;

/// <summary>
/// Registers the Page and Instagram business handlers on a GraphStore and seeds their nodes from
/// the world's facebook section. Register binds GET and POST edges, computed fields and a video
/// DELETE to node types, and every POST handler first runs GraphCall.Need or CanPublish, whose
/// non-null error short-circuits the call through ??. Seed walks users, their pages, posts and
/// linked IG users, adding nodes with parent links, so that posts, photos, stories, containers and
/// media hang under a Page or an IG user. Posts keep an "attached" array of photo or video ids that
/// PostOf, Attached, Summary, Attachments and Insights read back. Container creates ig_container
/// nodes, and MediaPublish turns a FINISHED one into an ig_media node.
/// </summary>
public static class GraphPages
{
    private static readonly string[] Counts = ["like_count", "comments_count", "share_count"];

    public static void Register(GraphStore s)
    {
        // A user's Pages, and the permissions of the calling token (user or Page).
        s.OnGet("user", "accounts", (c, user) => s.List(c, s.Children(user.Id, "page").OrderBy(p => p.Seq)));
        foreach (var type in new[] { "user", "page" })
            s.OnGet(type, "permissions", (c, _) => Results.Json(new
            {
                data = s.Scopes(c.Caller).Select(p => new { permission = p, status = "granted" }),
            }));

        // Pages.
        s.Field("page", "picture", (_, page, f) => GraphStore.Pick(new JsonObject
        {
            ["data"] = new JsonObject { ["is_silhouette"] = false, ["url"] = page.Str("picture") },
        }, f.Sub));
        s.Field("page", "access_token", (c, page, _) => PageToken(s, c, page));
        s.Field("page", "instagram_business_account", (c, page, f) =>
            s.Get(page.Str("instagram_business_account")) is { } ig ? s.Render(c, ig, f.Sub ?? FieldSpec.Parse("id")) : null);
        s.OnPost("page", "", (c, page) => c.Need("pages_manage_metadata") ?? UpdatePage(s, c, page));
        s.OnGet("page", "posts", (c, page) => c.Need("pages_read_engagement") ?? s.List(c, s.Children(page.Id, "post")));
        s.OnGet("page", "published_posts", (c, page) => c.Need("pages_read_engagement") ?? s.List(c, s.Children(page.Id, "post")));
        s.OnPost("page", "feed", (c, page) => c.Need("pages_manage_posts") ?? Feed(s, c, page));
        s.OnPost("page", "photos", (c, page) => c.Need("pages_manage_posts") ?? Photo(s, c, page));
        s.OnPost("page", "picture", (c, page) => c.Need("pages_manage_metadata") ?? Picture(s, c, page));
        s.OnPost("page", "videos", (c, page) => c.Need("pages_manage_posts") ?? Video(s, c, page));
        s.OnPost("page", "photo_stories", (c, page) => c.Need("pages_manage_posts") ?? PhotoStory(s, c, page));

        // Posts, and videos through the post that carries them.
        foreach (var type in new[] { "post", "video" })
        {
            // These edges always return an empty data array and fill only the summary count, where
            // Graph lists the individual likes, reactions and comments. Reactions reuse
            // like_count, whereas Graph counts every reaction type.
            s.Field(type, "likes", (_, n, f) => Summary(PostOf(s, n), "like_count", f));
            s.Field(type, "reactions", (_, n, f) => Summary(PostOf(s, n), "like_count", f));
            s.Field(type, "comments", (_, n, f) => Summary(PostOf(s, n), "comments_count", f));
            s.Field(type, "shares", (_, n, _) => PostOf(s, n)?.Num("share_count") is > 0 and var count ? new JsonObject { ["count"] = count } : null);
            s.OnGet(type, "insights", (c, n) => c.Need("pages_read_engagement") ?? c.Need("read_insights") ?? Insights(s, c, n));
        }
        s.Field("post", "application", (_, post, f) => s.App(post.App) is { } app
            ? GraphStore.Pick(new JsonObject { ["id"] = post.App, ["name"] = (string?)app["name"] }, f.Sub) : null);
        s.Field("post", "attachments", (_, post, f) => Attachments(s, post, f));
        s.Field("post", "full_picture", (_, post, _) => Attached(s, post).FirstOrDefault(m => m.Type == "photo")?.Str("picture"));
        s.OnPost("post", "", (c, post) => c.Need("pages_manage_posts") ?? EditPost(c, post));
        s.OnDelete("video", (c, video) =>
        {
            var post = PostOf(s, video);
            var result = s.DeleteCreated(c, video);
            if (post is not null && s.Get(video.Id) is null) s.Remove(post.Id);
            return result;
        });

        // Instagram business accounts.
        s.Field("ig_user", "media_count", (_, ig, _) => FeedMedia(s, ig).Count());
        s.OnGet("ig_user", "media", (c, ig) => c.Need("instagram_basic") ?? s.List(c, FeedMedia(s, ig)));
        s.OnPost("ig_user", "media", (c, ig) => CanPublish(s, c, ig) ?? Container(s, c, ig));
        s.OnPost("ig_user", "media_publish", (c, ig) => CanPublish(s, c, ig) ?? MediaPublish(s, c, ig));
    }

    public static void Seed(GraphStore s)
    {
        foreach (var user in Items(s.World.Section("facebook"), "users"))
        {
            var u = s.Add("user", null, Copy(user, "id", "pages", "declined"), (string)user["id"]!);
            foreach (var page in Items(user, "pages"))
            {
                var p = s.Add("page", u.Id, Copy(page, "id", "posts", "instagram"), (string)page["id"]!);
                foreach (var post in Items(page, "posts"))
                {
                    var app = (string?)post["app"];
                    var fields = Copy(post, "id", "app", "photos");
                    fields["attached"] = new JsonArray((post["photos"] as JsonArray ?? [])
                        .Select(url => (JsonNode)NewPhoto(s, p, app, (string)url!).Id).ToArray());
                    NewPost(s, p, app, fields, (string?)post["id"]);
                }
                if (page["instagram"] is not JsonObject ig) continue;
                var i = s.Add("ig_user", p.Id, Copy(ig, "id", "media"), (string)ig["id"]!);
                p.Fields["instagram_business_account"] = i.Id;
                foreach (var media in Items(ig, "media"))
                    s.Add("ig_media", i.Id, Copy(media, "id", "app"), (string?)media["id"], (string?)media["app"],
                        DateTimeOffset.Parse((string)media["timestamp"]!).UtcDateTime);
            }
        }
    }

    // ----- Pages -----

    /// A Page token for a user who manages the Page (with the user's permissions); a Page token reads its own.
    private static string PageToken(GraphStore s, GraphCall c, GraphNode page)
    {
        if (c.Caller.UserId == page.Id) return c.Token;
        var grant = s.SignIn.Issue(page.Id, string.Join(',', s.Scopes(c.Caller)));
        s.Issued(grant, c.AppId!, userConsent: false);
        return grant.AccessToken;
    }

    private static IResult UpdatePage(GraphStore s, GraphCall c, GraphNode page)
    {
        var changes = new JsonObject();
        foreach (var (key, value) in c.Args)
        {
            if (key is "name" or "about" or "description" or "website" or "phone") changes[key] = value;
            else if (key == "cover")
            {
                var cover = JsonNode.Parse(value) as JsonObject;
                var photo = s.Get((string?)cover?["photo_id"]);
                if (photo is null || photo.Type != "photo" || photo.Parent != page.Id)
                    return GraphStore.Error(100, "(#100) cover.photo_id must be a photo of this Page.");
                changes["cover"] = new JsonObject
                {
                    ["cover_id"] = photo.Id, ["offset_x"] = cover!["offset_x"]?.DeepClone() ?? 0, ["offset_y"] = cover["offset_y"]?.DeepClone() ?? 0,
                    ["source"] = photo.Str("picture"), ["id"] = photo.Id,
                };
            }
            else if (key != "access_token") return GraphStore.Error(100, $"(#100) Param {key} is not a field of a Page that can be set.");
        }
        foreach (var (key, value) in changes.ToList()) page.Fields[key] = value?.DeepClone();
        return Results.Json(new { success = true });
    }

    private static IResult Picture(GraphStore s, GraphCall c, GraphNode page)
    {
        var url = Upload(s, c);
        if (url is null) return GraphStore.Error(324, $"(#324) Could not fetch picture from the url {c["url"]}");
        page.Fields["picture"] = url;
        return Results.Json(new { success = true });
    }

    /// An unpublished photo (the program always sends published=false), from `url` or an uploaded `source`.
    private static IResult Photo(GraphStore s, GraphCall c, GraphNode page)
    {
        var url = Upload(s, c);
        if (url is null) return GraphStore.Error(324, $"(#324) Could not fetch picture from the url {c["url"]}");
        return Results.Json(new { id = NewPhoto(s, page, c.AppId, url).Id });
    }

    private static string? Upload(GraphStore s, GraphCall c) =>
        c.Files.TryGetValue("source", out var file) ? s.Keep(file) : s.Fetchable(c["url"]) ? c["url"] : null;

    private static GraphNode NewPhoto(GraphStore s, GraphNode page, string? app, string url)
    {
        var photo = s.Add("photo", page.Id, new JsonObject { ["picture"] = url, ["created_time"] = GraphStore.Time(DateTime.UtcNow) }, app: app);
        photo.Fields["link"] = $"https://www.facebook.com/photo.php?fbid={photo.Id}";
        return photo;
    }

    /// A feed post with a message and/or attached_media[i] = {"media_fbid": an unpublished photo of this Page}.
    private static IResult Feed(GraphStore s, GraphCall c, GraphNode page)
    {
        var attached = new JsonArray();
        for (var i = 0; c[$"attached_media[{i}]"] is { } raw; i++)
        {
            string? fbid = null;
            try { fbid = (string?)JsonNode.Parse(raw)?["media_fbid"]; } catch (JsonException) { }
            var photo = s.Get(fbid);
            if (photo is null || photo.Type != "photo" || photo.Parent != page.Id)
                return GraphStore.Error(100, $"(#100) attached_media[{i}] must name a photo uploaded to this Page.");
            attached.Add(photo.Id);
        }
        var fields = new JsonObject { ["attached"] = attached };
        if (!string.IsNullOrEmpty(c["message"])) fields["message"] = c["message"];
        else if (attached.Count == 0) return GraphStore.Error(100, "(#100) The post is empty: give a message or attached_media.");
        return Results.Json(new { id = NewPost(s, page, c.AppId, fields).Id });
    }

    private static GraphNode NewPost(GraphStore s, GraphNode page, string? app, JsonObject fields, string? id = null)
    {
        id ??= $"{page.Id}_{s.World.NewId()}";
        var created = DateTimeOffset.TryParse((string?)fields["created_time"], out var t) ? t.UtcDateTime : DateTime.UtcNow;
        fields["created_time"] = GraphStore.Time(created);
        fields["permalink_url"] ??= $"https://www.facebook.com/{page.Id}/posts/{id.Split('_').Last()}";
        fields["attached"] ??= new JsonArray();
        foreach (var count in Counts) fields[count] ??= 0;
        return s.Add("post", page.Id, fields, id, app, created);
    }

    /// A feed video fetched from file_url; it appears on the Page as a post carrying the video.
    private static IResult Video(GraphStore s, GraphCall c, GraphNode page)
    {
        if (!s.Fetchable(c["file_url"])) return GraphStore.Error(389, "Unable to fetch video file from URL.");
        var video = s.Add("video", page.Id, new JsonObject
        {
            ["source"] = c["file_url"], ["description"] = c["description"] ?? "", ["created_time"] = GraphStore.Time(DateTime.UtcNow), ["views"] = 0,
        }, app: c.AppId);
        video.Fields["permalink_url"] = $"https://www.facebook.com/{page.Id}/videos/{video.Id}";
        var fields = new JsonObject { ["attached"] = new JsonArray(video.Id) };
        if (!string.IsNullOrEmpty(c["description"])) fields["message"] = c["description"];
        NewPost(s, page, c.AppId, fields);
        return Results.Json(new { id = video.Id });
    }

    private static IResult PhotoStory(GraphStore s, GraphCall c, GraphNode page)
    {
        var photo = s.Get(c["photo_id"]);
        if (photo is null || photo.Type != "photo" || photo.Parent != page.Id)
            return GraphStore.Error(100, "(#100) photo_id must name a photo uploaded to this Page.");
        var story = s.Add("story", page.Id, new JsonObject
        {
            ["attached"] = new JsonArray(photo.Id), ["created_time"] = GraphStore.Time(DateTime.UtcNow),
        }, app: c.AppId);
        return Results.Json(new { success = true, post_id = story.Id });
    }

    private static IResult EditPost(GraphCall c, GraphNode post)
    {
        if (c.Args.Keys.Any(k => k is not ("message" or "access_token")))
            return GraphStore.Error(100, "(#100) Only the message of a post can be changed.");
        if (c["message"] is { } message) post.Fields["message"] = message;
        return Results.Json(new { success = true });
    }

    // ----- posts -----

    private static IEnumerable<GraphNode> Attached(GraphStore s, GraphNode post) =>
        (post.Fields["attached"] as JsonArray ?? []).Select(id => s.Get((string?)id)).OfType<GraphNode>();

    /// The post itself, or for a video the Page post that carries it.
    private static GraphNode? PostOf(GraphStore s, GraphNode node) => node.Type == "post" ? node
        : node.Parent is null ? null
        : s.Children(node.Parent, "post").FirstOrDefault(p => Attached(s, p).Any(m => m.Id == node.Id));

    private static JsonObject Summary(GraphNode? post, string count, FieldSpec f)
    {
        var edge = new JsonObject { ["data"] = new JsonArray() };
        if (f.Mods.GetValueOrDefault("summary") == "true") edge["summary"] = new JsonObject { ["total_count"] = post?.Num(count) ?? 0 };
        return edge;
    }

    private static JsonNode? Attachments(GraphStore s, GraphNode post, FieldSpec f)
    {
        var media = Attached(s, post).ToList();
        if (media.Count == 0) return null;
        static JsonObject One(GraphNode m) => m.Type == "video"
            ? new JsonObject { ["media_type"] = "video", ["media"] = new JsonObject { ["source"] = m.Str("source") }, ["url"] = m.Str("permalink_url") }
            : new JsonObject { ["media_type"] = "photo", ["media"] = new JsonObject { ["image"] = new JsonObject { ["src"] = m.Str("picture") } }, ["url"] = m.Str("link") };
        var first = One(media[0]);
        var attachment = media.Count == 1 ? first : new JsonObject
        {
            ["media_type"] = "album", ["media"] = first["media"]!.DeepClone(), ["url"] = post.Str("permalink_url"),
            ["subattachments"] = new JsonObject { ["data"] = new JsonArray(media.Select(m => (JsonNode)One(m)).ToArray()) },
        };
        return GraphStore.Pick(new JsonObject { ["data"] = new JsonArray(attachment) }, f.Sub);
    }

    /// Lifetime insights computed from the world: every follower of the Page is reached once, every
    /// reaction, comment and share adds an impression; video views are the carried video's views.
    private static IResult Insights(GraphStore s, GraphCall c, GraphNode node)
    {
        var post = PostOf(s, node);
        // Graph reports measured delivery figures. Here they are derived from stored counts: 100
        // followers with 3 likes, 2 comments and 1 share give post_impressions 106 and
        // post_impressions_unique 100.
        var reach = s.Get(node.Parent)?.Num("followers_count") ?? 0;
        var engaged = post is null ? 0 : Counts.Sum(post.Num);
        var video = node.Type == "video" ? node : post is null ? null : Attached(s, post).FirstOrDefault(m => m.Type == "video");
        var views = video?.Num("views") ?? 0;
        var data = new JsonArray();
        foreach (var metric in (c["metric"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            long? value = metric switch
            {
                "post_impressions" => reach + engaged,
                "post_impressions_unique" => reach,
                "post_video_views" => views,
                "post_video_views_unique" => Math.Min(views, reach),
                _ => null,
            };
            if (value is null) return GraphStore.Error(100, $"(#100) The value must be a valid insights metric: {metric}");
            data.Add(new JsonObject
            {
                ["name"] = metric, ["period"] = "lifetime", ["values"] = new JsonArray(new JsonObject { ["value"] = value }),
                ["id"] = $"{node.Id}/insights/{metric}/lifetime",
            });
        }
        return Results.Json(new JsonObject { ["data"] = data });
    }

    // ----- Instagram -----

    /// The account's feed media (stories are not on the media edge), newest first.
    private static IEnumerable<GraphNode> FeedMedia(GraphStore s, GraphNode ig) =>
        s.Children(ig.Id, "ig_media").Where(m => m.Str("media_product_type") != "STORY");

    /// Without instagram_content_publish the token cannot act on the IG user: Graph's 100/33.
    private static IResult? CanPublish(GraphStore s, GraphCall c, GraphNode ig) =>
        s.Scopes(c.Caller).Contains("instagram_content_publish") ? null : GraphStore.Unsupported("POST", ig.Id);

    /// A media container; Instagram fetches its media at once: FINISHED when the bucket holds it, else ERROR.
    private static IResult Container(GraphStore s, GraphCall c, GraphNode ig)
    {
        var type = (c["media_type"] ?? "IMAGE").ToUpperInvariant();
        var fields = new JsonObject { ["media_type"] = type, ["caption"] = c["caption"] ?? "" };
        bool fetched;
        if (type == "CAROUSEL")
        {
            var ids = (c["children"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            var children = ids.Select(s.Get).ToList();
            if (children.Count is < 2 or > 10 || children.Any(ch => ch is null || ch.Type != "ig_container" || ch.Parent != ig.Id || ch.Str("is_carousel_item") != "true"))
                return GraphStore.Error(100, "(#100) children must name 2 to 10 carousel item containers of this account.");
            fields["children"] = new JsonArray(ids.Select(id => (JsonNode)id).ToArray());
            fields["media_url"] = children[0]!.Str("media_url");
            fetched = children.All(ch => ch!.Str("status_code") == "FINISHED");
        }
        else
        {
            var video = c["video_url"];
            var url = video ?? c["image_url"];
            if (url is null || (type is "REELS" or "VIDEO" && video is null))
                return GraphStore.Error(100, $"(#100) The parameter {(type is "REELS" or "VIDEO" ? "video_url" : "image_url")} is required.");
            fields["media_url"] = url;
            fields["is_video"] = video is not null;
            if (c["is_carousel_item"] == "true") fields["is_carousel_item"] = true;
            if (c["cover_url"] is { } cover) fields["thumbnail_url"] = cover;
            fetched = s.Fetchable(url);
        }
        // The status is settled when the container is made, as either FINISHED or ERROR. Graph
        // containers, video ones above all, can report IN_PROGRESS while processing runs, which
        // this stub never does.
        fields["status_code"] = fetched ? "FINISHED" : "ERROR";
        fields["status"] = fetched ? "Finished: Media has been uploaded and it is ready to be published."
            : "Error: Media download has failed. The media URI doesn't meet our requirements.";
        return Results.Json(new { id = s.Add("ig_container", ig.Id, fields, app: c.AppId).Id });
    }

    private static IResult MediaPublish(GraphStore s, GraphCall c, GraphNode ig)
    {
        var container = s.Get(c["creation_id"]);
        if (container is null || container.Type != "ig_container" || container.Parent != ig.Id || container.Str("is_carousel_item") == "true")
            return GraphStore.Error(100, "(#100) creation_id must name a container of this account.");
        if (container.Str("status_code") != "FINISHED")
            return GraphStore.Error(9007, "The media is not ready for publishing, please wait for a moment", 2207027);
        container.Fields["status_code"] = "PUBLISHED";
        container.Fields["status"] = "Published: Media has been published.";

        var type = container.Str("media_type");
        var product = type switch { "REELS" => "REELS", "STORIES" => "STORY", _ => "FEED" };
        var fields = new JsonObject
        {
            ["media_type"] = type == "CAROUSEL" ? "CAROUSEL_ALBUM" : container.Str("is_video") == "true" ? "VIDEO" : "IMAGE",
            ["media_product_type"] = product,
            ["media_url"] = container.Str("media_url"),
            ["timestamp"] = GraphStore.Time(DateTime.UtcNow),
            ["like_count"] = 0, ["comments_count"] = 0,
        };
        if (product != "STORY") fields["caption"] = container.Str("caption");
        if (container.Str("thumbnail_url") is { } thumbnail) fields["thumbnail_url"] = thumbnail;
        var media = s.Add("ig_media", ig.Id, fields, app: c.AppId);
        media.Fields["permalink"] = product switch
        {
            "REELS" => $"https://www.instagram.com/reel/{ShortCode(media.Id)}/",
            "STORY" => $"https://www.instagram.com/stories/{ig.Str("username")}/{media.Id}/",
            _ => $"https://www.instagram.com/p/{ShortCode(media.Id)}/",
        };
        return Results.Json(new { id = media.Id });
    }

    private static string ShortCode(string id)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        var n = ulong.Parse(id);
        var code = "";
        do { code = alphabet[(int)(n % 64)] + code; n /= 64; } while (n > 0);
        return code;
    }

    // ----- seed -----

    private static IEnumerable<JsonObject> Items(JsonObject o, string key) => (o[key] as JsonArray ?? []).OfType<JsonObject>();

    private static JsonObject Copy(JsonObject o, params string[] except)
    {
        var copy = new JsonObject();
        foreach (var (key, value) in o)
            if (!except.Contains(key)) copy[key] = value?.DeepClone();
        return copy;
    }
}
