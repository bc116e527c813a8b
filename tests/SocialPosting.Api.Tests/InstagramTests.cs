/*
 * Covers the Instagram business account flow, which is reached through a Facebook Page. Connecting
 * stores the Page and its linked IG account, and the tests then publish, list, delete, read the
 * profile and run connection checks against the IG row. Assertions mix API responses, app.Db reads
 * and decrypted tokens looked up in the stub Facebook sign-in registry. Publishing goes through
 * the shared PublishAsync form helper.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Tests;

public class InstagramTests(StubbedApp app) : IClassFixture<StubbedApp>
{
    private const string Jpg = "https://cdn.example.com/sample.jpg", Png = "https://cdn.example.com/sample.png";

    /// <summary>
    /// Connects the same stub user each time and returns the IG account id stored under its Page's
    /// name.
    /// </summary>
    private async Task<Guid> LindBakeryAsync() => (await app.ConnectedAsync("instagram", "maya@example.com"))["Lind Bakery"];

    [Fact]
    public async Task Connect_Instagram_stores_the_Page_and_its_IG_account_and_returns_the_IG_rows()
    {
        var accounts = await app.ConnectedAsync("instagram", "maya@example.com");
        // Only the IG account is returned, even though the Page row is stored as well.
        var ig = Assert.Single(accounts).Value;

        // Rows are picked by provider ids and ordered by platform, so the facebook Page row comes
        // first and the IG row second.
        var rows = app.Db(db => db.SocialAccounts.Where(a => new[] { "20001", "20002", "17841400000001" }.Contains(a.ProviderUserId)).OrderBy(a => a.Platform).ToList());
        Assert.Equal([("facebook", "20001"), ("instagram", "17841400000001")], rows.Select(r => (r.Platform, r.ProviderUserId)));
        Assert.Equal(ig, rows[1].Id);
        var enc = app.Services.GetRequiredService<ITokenEncryption>();
        // The IG row's token decrypts to a token that the stub registry maps to the Page id 20001.
        Assert.Equal("20001", app.World.SignIn("facebook").Find(enc.Decrypt(rows[1].AccessTokenCipher))!.UserId);
        Assert.Contains("instagram_content_publish", rows[1].Permissions);
    }

    [Fact]
    public async Task Publish_to_Instagram_image_carousel_reel_and_story()
    {
        var ig = await LindBakeryAsync();
        var client = app.App();
        var single = await client.PublishAsync(ig, caption: "Loaf", images: [Jpg]);
        var carousel = await client.PublishAsync(ig, caption: "Trays", images: [Jpg, Png, Jpg]);
        var reel = await client.PublishAsync(ig, caption: "Kneading", postType: "reel", videos: ["https://cdn.example.com/sample.mp4"]);
        var story = await client.PublishAsync(ig, postType: "story", images: [Png]);
        var published = new[] { single, carousel, reel, story };
        Assert.Equal(["p/", "p/", "reel/", "stories/"], published.Select(r => new Uri(r.GetProperty("externalUrl").GetString()!).Segments[1]));

        var posts = (await client.GetFromJsonAsync<JsonElement>($"/api/social-accounts/{ig}/live-posts")).GetProperty("posts").EnumerateArray()
            .ToDictionary(p => p.GetProperty("id").GetString()!, p => p.GetProperty("mediaType").GetString());
        // The story is left out of the live list, while the other three map to photo, album and
        // video.
        Assert.Equal(["photo", "album", "video"], new[] { single, carousel, reel }.Select(r => posts[r.GetProperty("externalId").GetString()!]));
        Assert.DoesNotContain(story.GetProperty("externalId").GetString()!, posts.Keys);
        var ids = published.Select(r => r.GetProperty("externalId").GetString()).ToList();
        // Sorted post types show that the carousel is recorded as single, while the reel and the
        // story keep their own types.
        Assert.Equal(["reel", "single", "single", "story"], app.Db(db => db.PublishedPosts.Where(p => ids.Contains(p.ExternalId)).Select(p => p.PostType).ToList()).Order());

        // An image URL the stub CDN cannot serve makes the IG container end in ERROR, which is
        // reported as a 400.
        var unreachable = await client.PublishAsync(ig, caption: "Lost", images: ["https://cdn.example.com/missing.jpg"], expect: HttpStatusCode.BadRequest);
        Assert.EndsWith("ended with status ERROR.", unreachable.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Instagram_profile_is_read_and_its_writes_are_refused()
    {
        var ig = await LindBakeryAsync();
        var url = $"/api/social-accounts/{ig}/page-settings";
        var profile = await app.App().GetFromJsonAsync<JsonElement>(url);
        Assert.Equal("Sourdough and cardamom buns.", profile.GetProperty("about").GetString());
        // The bio can be read, but canEditAbout is false and a PATCH is refused.
        Assert.False(profile.GetProperty("capabilities").GetProperty("canEditAbout").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await app.App().PatchAsJsonAsync(url, new { about = "New bio" })).StatusCode);
    }

    [Fact]
    public async Task Instagram_media_are_listed_and_the_apps_own_deleted_but_not_external_ones()
    {
        var ig = await LindBakeryAsync();
        var client = app.App();
        var id = (await client.PublishAsync(ig, caption: "Short-lived", images: [Jpg])).GetProperty("externalId").GetString()!;
        var live = (await client.GetFromJsonAsync<JsonElement>($"/api/social-accounts/{ig}/live-posts")).GetProperty("posts").EnumerateArray()
            .ToDictionary(p => p.GetProperty("id").GetString()!);
        Assert.True(live[id].GetProperty("createdByApp").GetBoolean());
        // An external media item's likes come from the stub Graph data.
        Assert.Equal(57, live["17900000000001"].GetProperty("stats").GetProperty("likes").GetInt32());
        var local = await client.GetFromJsonAsync<JsonElement>($"/api/social-accounts/{ig}/posts");
        // The local listing returns the new post with its image URL as thumbnail.
        Assert.Contains(local.GetProperty("items").EnumerateArray(), p => p.GetProperty("externalId").GetString() == id && p.GetProperty("thumbnailUrl").GetString() == Jpg);

        // The app's own post deletes with 204, the external item is refused with the EXTERNAL_POST
        // code, and the deleted post leaves the live list.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/social-accounts/{ig}/live-posts/{id}")).StatusCode);
        var external = await client.DeleteAsync($"/api/social-accounts/{ig}/live-posts/17900000000001");
        Assert.StartsWith("EXTERNAL_POST", (await external.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.DoesNotContain(id, await client.GetStringAsync($"/api/social-accounts/{ig}/live-posts"));
    }

    [Fact]
    public async Task Connection_checks_probe_verify_and_trace_an_IG_publish()
    {
        var ig = await LindBakeryAsync();
        // The Facebook Page row that the same connect stored next to the IG account.
        var page = app.Db(db => db.SocialAccounts.Single(a => a.ProviderUserId == "20001").Id);
        var client = app.App();
        // Each connection test reports its own follower count, first for the IG account and then
        // for the Page.
        var igTest = await (await client.PostAsync($"/api/social-accounts/{ig}/test-connection", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(igTest.GetProperty("ok").GetBoolean(), igTest.ToString());
        Assert.Equal(860, igTest.GetProperty("details").GetProperty("followers").GetInt64());
        var fbTest = await (await client.PostAsync($"/api/social-accounts/{page}/test-connection", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1240, fbTest.GetProperty("details").GetProperty("followers").GetInt64());

        var verify = await (await client.PostAsync("/api/social-accounts/verify-platform/instagram", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Contains(verify.GetProperty("results").EnumerateArray(), r => r.GetProperty("id").GetGuid() == ig && r.GetProperty("ok").GetBoolean());

        // The diagnosis trace lists its steps in order and ends with one status poll, while the
        // same call on the Facebook Page row is refused with 400.
        var diagnose = await (await client.PostAsync($"/api/social-accounts/{ig}/diagnose-ig-publish", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(["debug_token", "ig_account_info", "create_container", "poll_status_after_0s"],
            diagnose.GetProperty("trace").EnumerateArray().Select(t => t.GetProperty("step").GetString()));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/social-accounts/{page}/diagnose-ig-publish", null)).StatusCode);
    }

    [Fact]
    public async Task Graph_100_33_marks_the_account_expired()
    {
        // This user's account lacks the publish permission, so the connection test only warns, but
        // publishing fails with Graph 100/33 and the account is then marked expired.
        var ig = (await app.ConnectedAsync("instagram", "theo@example.com"))["Berg Studio"];
        var test = await (await app.App().PostAsync($"/api/social-accounts/{ig}/test-connection", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Contains("instagram_content_publish", test.GetProperty("warning").GetString());

        var refused = await app.App().PublishAsync(ig, caption: "Hi", images: [Jpg], expect: HttpStatusCode.BadRequest);
        Assert.StartsWith("Graph 100/33:", refused.GetProperty("error").GetString());
        Assert.Equal("expired", app.Db(db => db.SocialAccounts.Find(ig)!.Status));
    }
}
