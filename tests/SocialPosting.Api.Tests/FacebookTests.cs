/*
 * Exercises the Facebook Page integration through the shared StubbedApp. Connecting a user yields
 * one account row per Page, and each test then publishes to, lists, edits, deletes, reads settings
 * for or pulls analytics on one of those Pages over HTTP. Assertions combine API responses with
 * direct database reads through app.Db and with the stub Graph state, which tests change while
 * holding World.Gate. Stored tokens are checked by decrypting them with the registered
 * ITokenEncryption and looking them up in the stub sign-in registry. GraphTestCalls supplies the
 * multipart publish helper that this class and the Instagram tests call.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PlatformStub;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Tests;

public class FacebookTests(StubbedApp app) : IClassFixture<StubbedApp>
{
    /// <summary>
    /// Media URLs served by the stub CDN; the tests only pass them through as links.
    /// </summary>
    private const string Jpg = "https://cdn.example.com/sample.jpg", Png = "https://cdn.example.com/sample.png", Mp4 = "https://cdn.example.com/sample.mp4";

    [Fact]
    public async Task Connect_Facebook_stores_a_row_per_Page_with_the_Page_token_and_the_user_token()
    {
        // The dictionary maps each connected Page's name to its account id, and this user has two
        // Pages.
        var pages = await app.ConnectedAsync("facebook", "maya@example.com");
        Assert.Equal(2, pages.Count);

        var rows = app.Db(db => db.SocialAccounts.Where(a => a.Platform == "facebook" && pages.Values.Contains(a.Id)).ToList());
        // Order sorts the provider ids, so the assertion does not depend on the order in which the
        // query returns rows.
        Assert.Equal(["20001", "20002"], rows.Select(r => r.ProviderUserId).Order());
        var enc = app.Services.GetRequiredService<ITokenEncryption>();
        Assert.All(rows, r =>
        {
            // Each row's access token resolves to its own Page's id, which makes it a Page token,
            // while the refresh slot decrypts to the user's token, which is the same for both
            // rows.
            Assert.Equal(r.ProviderUserId, app.World.SignIn("facebook").Find(enc.Decrypt(r.AccessTokenCipher))!.UserId);
            Assert.Equal("10001", app.World.SignIn("facebook").Find(enc.Decrypt(r.RefreshTokenCipher!))!.UserId);
            Assert.Contains("pages_manage_posts", r.Permissions);
        });
    }

    [Fact]
    public async Task Publish_to_a_Page_text_image_urls_files_video_and_photo_story()
    {
        var page = (await app.ConnectedAsync("facebook", "maya@example.com"))["Lind Bakery"];
        var client = app.App();
        // Raw bytes from the media folder in the test output directory feed the file-upload case.
        var png = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "media", "sample.png"));
        // Awaiting inside the initializer runs the six publishes one after another, in the listed
        // order.
        var results = new[]
        {
            await client.PublishAsync(page, caption: "Text only"),
            await client.PublishAsync(page, caption: "One image", images: [Jpg]),
            await client.PublishAsync(page, caption: "Three images", images: [Jpg, Png, Jpg]),
            await client.PublishAsync(page, caption: "Two files", files: [png, png]),
            await client.PublishAsync(page, caption: "A video", postType: "video", videos: [Mp4]),
            await client.PublishAsync(page, postType: "story", images: [Jpg]),
        };

        var live = await client.GetFromJsonAsync<JsonElement>($"/api/social-accounts/{page}/live-posts");
        var posts = live.GetProperty("posts").EnumerateArray().ToDictionary(p => p.GetProperty("message").GetString()!);
        // A text-only post has no media type, and both three image URLs and two uploaded files
        // become an album; the story has no caption, so it is not looked up by message.
        Assert.Equal([null, "photo", "album", "album", "video"], new[] { "Text only", "One image", "Three images", "Two files", "A video" }.Select(m => posts[m].GetProperty("mediaType").GetString()));
        Assert.True(posts["A video"].GetProperty("createdByApp").GetBoolean()); // known by its application id

        var ids = results.Select(r => r.GetProperty("externalId").GetString()).ToList();
        // Only rows for the ids these publishes returned are read, because the shared fixture may
        // hold rows from other tests.
        var recorded = app.Db(db => db.PublishedPosts.Where(p => p.AccountId == page && ids.Contains(p.ExternalId)).Select(p => p.PostType).ToList());
        // Sorted so that publish order does not matter: the four non-video feed posts are recorded
        // as single, next to one story and one video.
        Assert.Equal(["single", "single", "single", "single", "story", "video"], recorded.Order());
    }

    [Fact]
    public async Task Page_posts_are_listed_live_and_locally_edited_and_deleted_but_not_external_ones()
    {
        var page = (await app.ConnectedAsync("facebook", "maya@example.com"))["Lind Bakery"];
        var client = app.App();
        var id = (await client.PublishAsync(page, caption: "Before", images: [Jpg])).GetProperty("externalId").GetString()!;
        // Edits go through POST to the live-post URL, with the title sent empty.
        var edited = await client.PostAsJsonAsync($"/api/social-accounts/{page}/live-posts/{id}", new { message = "After", title = "" });
        Assert.Equal(HttpStatusCode.NoContent, edited.StatusCode);

        var posts = (await client.GetFromJsonAsync<JsonElement>($"/api/social-accounts/{page}/live-posts"))
            .GetProperty("posts").EnumerateArray().ToDictionary(p => p.GetProperty("id").GetString()!);
        Assert.Equal("After", posts[id].GetProperty("message").GetString());
        Assert.True(posts[id].GetProperty("createdByApp").GetBoolean());
        // Stats for a post the app did not make come straight from the stub Graph data.
        Assert.Equal(88, posts["20001_30002"].GetProperty("stats").GetProperty("likes").GetInt32());

        // This post's local row is deleted to check that listing local posts rebuilds rows that
        // are missing.
        var unrecorded = (await client.PublishAsync(page, caption: "Row lost", images: [Jpg])).GetProperty("externalId").GetString()!;
        app.Db(db => db.PublishedPosts.Where(p => p.ExternalId == unrecorded).ExecuteDelete());
        // The local listing returns the edited post with its image URL as thumbnail and, as it
        // runs, restores the deleted row.
        var local = await client.GetFromJsonAsync<JsonElement>($"/api/social-accounts/{page}/posts");
        Assert.Contains(local.GetProperty("items").EnumerateArray(), p => p.GetProperty("externalId").GetString() == id && p.GetProperty("thumbnailUrl").GetString() == Jpg);
        Assert.Equal(1, app.Db(db => db.PublishedPosts.Count(p => p.ExternalId == unrecorded))); // backfilled beside the rows it has

        // Deleting the app's own post also removes its local row, a post made outside the app is
        // refused with a 400 whose error starts with the EXTERNAL_POST code, and the deleted post
        // drops out of the live list.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/social-accounts/{page}/live-posts/{id}")).StatusCode);
        Assert.Equal(0, app.Db(db => db.PublishedPosts.Count(p => p.ExternalId == id)));
        var external = await client.DeleteAsync($"/api/social-accounts/{page}/live-posts/20001_30001");
        Assert.Equal(HttpStatusCode.BadRequest, external.StatusCode);
        Assert.StartsWith("EXTERNAL_POST", (await external.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.DoesNotContain(id, await client.GetStringAsync($"/api/social-accounts/{page}/live-posts"));
    }

    [Fact]
    public async Task Page_settings_are_read_and_written_fields_picture_and_cover()
    {
        // The second Page is the one edited here, while the other tests in this class publish to
        // the first.
        var page = (await app.ConnectedAsync("facebook", "maya@example.com"))["Lind Catering"];
        var client = app.App();
        var url = $"/api/social-accounts/{page}/page-settings";
        var before = await client.GetFromJsonAsync<JsonElement>(url);
        Assert.Equal("Lind Catering", before.GetProperty("name").GetString());
        Assert.Equal(Jpg, before.GetProperty("profilePictureUrl").GetString());

        // One PATCH sets all five fields, and they are read back below in the same order.
        var write = await client.PatchAsJsonAsync(url, new { name = "Lind Events", about = "Weddings and parties", phone = "+46 40 999", profilePictureUrl = Png, coverPhotoUrl = Jpg });
        Assert.Equal(HttpStatusCode.NoContent, write.StatusCode);
        var after = await client.GetFromJsonAsync<JsonElement>(url);
        Assert.Equal(["Lind Events", "Weddings and parties", "+46 40 999", Png, Jpg],
            new[] { "name", "about", "phone", "profilePictureUrl", "coverPhotoUrl" }.Select(f => after.GetProperty(f).GetString()));
        // The stored account's display name and avatar follow the new Page name and picture.
        var row = app.Db(db => db.SocialAccounts.Find(page)!);
        Assert.Equal(("Lind Events", Png), (row.DisplayName, row.AvatarUrl));
    }

    [Fact]
    public async Task Analytics_store_metric_snapshots_from_Graph_and_rank_posts_by_engagement()
    {
        var page = (await app.ConnectedAsync("facebook", "maya@example.com"))["Lind Bakery"];
        var client = app.App();
        var id = (await client.PublishAsync(page, caption: "Popular", images: [Jpg])).GetProperty("externalId").GetString()!;
        // Raises the stub like count of the new post to 500, holding Gate because the server reads
        // the same store.
        lock (app.World.Gate) GraphStore.Of(app.World).Get(id)!.Fields["like_count"] = 500;

        // days=36500 spans about a hundred years, so every post and snapshot falls inside the
        // window.
        var overview = await client.GetFromJsonAsync<JsonElement>($"/api/analytics/accounts/{page}/overview?days=36500");
        Assert.Equal((1240, 0), (overview.GetProperty("followers").GetProperty("current").GetInt64(), overview.GetProperty("followers").GetProperty("delta").GetInt64()));
        // Backfill imports Page posts made outside the app, at least two of them, and the
        // text-only one is recorded with the post type text.
        var backfill = await (await client.PostAsync($"/api/analytics/accounts/{page}/backfill", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(backfill.GetProperty("imported").GetInt32() >= 2);
        Assert.Equal("text", app.Db(db => db.PublishedPosts.Single(p => p.ExternalId == "20001_30001").PostType));

        var postId = app.Db(db => db.PublishedPosts.Single(p => p.ExternalId == id).Id);
        // Refreshing one post returns its metrics, and its likes are the 500 set above.
        var one = await (await client.PostAsync($"/api/analytics/posts/{postId}/refresh", null)).Content.ReadFromJsonAsync<JsonElement>();
        var metrics = one.GetProperty("metrics");
        Assert.Equal([1740L, 1240L, 500L], new[] { "impressions", "reach", "likes" }.Select(m => metrics.GetProperty(m).GetInt64()));

        var all = await (await client.PostAsync($"/api/analytics/accounts/{page}/refresh-all-metrics?days=36500", null)).Content.ReadFromJsonAsync<JsonElement>();
        // Every post in the window is refreshed, so refreshed equals total.
        Assert.Equal(all.GetProperty("total").GetInt32(), all.GetProperty("refreshed").GetInt32());
        var top = await client.GetFromJsonAsync<JsonElement>($"/api/analytics/accounts/{page}/top?days=36500&take=2");
        // Ranking by engagement with take=2 puts the 500-like post first, ahead of the existing
        // post 20001_30002.
        Assert.Equal([id, "20001_30002"], top.GetProperty("top").EnumerateArray().Select(p => p.GetProperty("externalId").GetString()));

        var enc = app.Services.GetRequiredService<ITokenEncryption>();
        // Expiring the stored Page token in the stub makes the next refresh fail upstream, and the
        // API answers 502.
        app.World.SignIn("facebook").Expire(enc.Decrypt(app.Db(db => db.SocialAccounts.Find(page)!.AccessTokenCipher)));
        Assert.Equal(HttpStatusCode.BadGateway, (await client.PostAsync($"/api/analytics/posts/{postId}/refresh", null)).StatusCode);
    }

    [Fact]
    public async Task Facebook_reels_and_video_stories_end_in_the_download_guard_refusal()
    {
        var page = (await app.ConnectedAsync("facebook", "maya@example.com"))["Lind Bakery"];
        // Both a video reel and a video story end in a 400 whose error comes from the video
        // download step.
        foreach (var postType in new[] { "reel", "story" })
        {
            var result = await app.App().PublishAsync(page, postType: postType, videos: [Mp4], expect: HttpStatusCode.BadRequest);
            Assert.StartsWith("Could not download video from bucket", result.GetProperty("error").GetString());
        }
    }

    [Fact]
    public async Task Inactive_accounts_and_tokens_that_no_longer_decrypt_or_have_expired_are_refused_and_quarantined()
    {
        var pages = await app.ConnectedAsync("facebook", "maya@example.com");
        var bakery = pages["Lind Bakery"];
        var catering = pages.Values.Single(id => id != bakery);
        var client = app.App();
        // An account whose status is not active is refused outright.
        SetAccount(bakery, a => a.Status = "expired");
        Assert.Equal("Account is not active.", (await client.PublishAsync(bakery, caption: "x", expect: HttpStatusCode.BadRequest)).GetProperty("error").GetString());

        // Once reactivated with a cipher that cannot be decrypted, the same Page fails at token
        // decryption instead.
        SetAccount(bakery, a => { a.Status = "active"; a.AccessTokenCipher = "not-a-cipher"; });
        Assert.StartsWith("Could not decrypt Page token", (await client.PublishAsync(bakery, caption: "x", expect: HttpStatusCode.BadRequest)).GetProperty("error").GetString());

        var enc = app.Services.GetRequiredService<ITokenEncryption>();
        // The other Page keeps a valid cipher, but its token is expired at the stub, so
        // verification reaches Graph and gets error 190.
        app.World.SignIn("facebook").Expire(enc.Decrypt(app.Db(db => db.SocialAccounts.Find(catering)!.AccessTokenCipher)));
        var verify = await (await client.PostAsync("/api/social-accounts/verify-platform/facebook", null)).Content.ReadFromJsonAsync<JsonElement>();
        var errors = verify.GetProperty("results").EnumerateArray().ToDictionary(r => r.GetProperty("id").GetGuid(), r => r.GetProperty("error").GetString());
        Assert.Equal("token decrypt failed", errors[bakery]);
        Assert.StartsWith("Graph 190:", errors[catering]);
        // Verification marks both failing accounts expired, whichever way each of them failed.
        Assert.All(pages.Values, id => Assert.Equal("expired", app.Db(db => db.SocialAccounts.Find(id)!.Status)));
    }

    [Fact]
    public async Task Live_posts_remint_a_stale_Page_token_and_flag_a_missing_permission_for_reconnect()
    {
        var page = (await app.ConnectedAsync("facebook", "maya@example.com"))["Lind Bakery"];
        var enc = app.Services.GetRequiredService<ITokenEncryption>();
        var stale = enc.Decrypt(app.Db(db => db.SocialAccounts.Find(page)!.AccessTokenCipher));
        // Only the Page token is expired, yet the live listing still succeeds and the stored
        // cipher changes, which shows a fresh Page token was minted and saved.
        app.World.SignIn("facebook").Expire(stale);
        var live = await app.App().GetFromJsonAsync<JsonElement>($"/api/social-accounts/{page}/live-posts");
        Assert.Contains(live.GetProperty("posts").EnumerateArray(), p => p.GetProperty("id").GetString() == "20001_30001");
        Assert.NotEqual(stale, enc.Decrypt(app.Db(db => db.SocialAccounts.Find(page)!.AccessTokenCipher)));

        // This user's Page lacks a permission, so the listing returns requiresReconnect with a
        // Graph 10 error instead of failing the request.
        var theo = (await app.ConnectedAsync("facebook", "theo@example.com"))["Berg Studio"];
        var refused = await app.App().GetFromJsonAsync<JsonElement>($"/api/social-accounts/{theo}/live-posts");
        Assert.True(refused.GetProperty("requiresReconnect").GetBoolean());
        Assert.StartsWith("Graph 10:", refused.GetProperty("error").GetString());
    }

    /// <summary>
    /// Loads the account, applies the change and saves it within one db call.
    /// </summary>
    private void SetAccount(Guid id, Action<SocialPosting.Api.Entities.SocialAccount> change) => app.Db(db =>
    {
        change(db.SocialAccounts.Find(id)!);
        return db.SaveChanges();
    });
}

/// <summary>
/// Extension used by the Facebook and Instagram tests so that every publish sends the same form
/// shape.
/// </summary>
internal static class GraphTestCalls
{
    /// POST /api/posts/publish/{account} as the front end's multipart form.
    public static async Task<JsonElement> PublishAsync(this HttpClient client, Guid account, string? caption = null, string? postType = null,
        string[]? images = null, string[]? videos = null, byte[][]? files = null, HttpStatusCode expect = HttpStatusCode.OK)
    {
        using var form = new MultipartFormDataContent();
        // Optional fields are added only when given, so an omitted field is absent from the form
        // rather than empty.
        if (caption is not null) form.Add(new StringContent(caption), "caption");
        if (postType is not null) form.Add(new StringContent(postType), "postType");
        foreach (var url in images ?? []) form.Add(new StringContent(url), "mediaUrls");
        foreach (var url in videos ?? []) form.Add(new StringContent(url), "videoUrls");
        // Each byte array becomes a PNG part named media with a numbered file name, e.g.
        // upload0.png and upload1.png for two files.
        foreach (var (bytes, i) in (files ?? []).Select((b, i) => (b, i)))
            form.Add(new ByteArrayContent(bytes) { Headers = { ContentType = new("image/png") } }, "media", $"upload{i}.png");
        var resp = await client.PostAsync($"/api/posts/publish/{account}", form);
        var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
        // The body serves as the failure message, and it is returned for error statuses too, so
        // tests can read its error property.
        Assert.True(resp.StatusCode == expect, body.ToString());
        return body;
    }
}
