/*
 * Drives the TikTok integration end to end. Accounts are connected through the fixture's
 * browser-like OAuth flow, and then publishing, live-post listing, deletion and token expiry are
 * checked against what the platform stub reports. Different tests connect different stub logins.
 * The fixture is shared across the class, so posts published by one test stay visible to the
 * others, which is why listings are compared against a snapshot.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Tests;

public class TikTokTests(StubbedApp app) : IClassFixture<StubbedApp>
{
    /// <summary>
    /// A TikTok connect yields one account, so Single both asserts that and picks its id. The login
    /// is passed on as the login hint that selects the stub user.
    /// </summary>
    private async Task<string> ConnectAsync(string login) => (await app.ConnectedAsync("tiktok", login)).Values.Single().ToString();

    /// <summary>
    /// Sends each field as its own multipart form part, the shape the publish endpoint reads. A
    /// repeated name would be added as a separate part.
    /// </summary>
    private Task<HttpResponseMessage> PublishAsync(string accountId, params (string Name, string Value)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        return app.App().PostAsync($"/api/posts/publish/{accountId}", form);
    }

    private async Task<JsonElement> LivePostsAsync(string accountId) =>
        await app.App().GetFromJsonAsync<JsonElement>($"/api/social-accounts/{accountId}/live-posts");

    /// <summary>
    /// Titles come from each post's message field, so the checks compare captions in the order the
    /// listing returns them.
    /// </summary>
    private static string[] Titles(JsonElement live) =>
        live.GetProperty("posts").EnumerateArray().Select(p => p.GetProperty("message").GetString()!).ToArray();

    [Fact]
    public async Task Connecting_TikTok_with_PKCE_stores_the_profile_and_a_working_token()
    {
        var result = await app.ConnectAsync("tiktok", "maya");
        Assert.True(result.GetProperty("ok").GetBoolean());
        var dto = result.GetProperty("payload");
        Assert.Equal("tiktok", dto.GetProperty("platform").GetString());
        Assert.Equal("Maya Lind", dto.GetProperty("displayName").GetString());
        Assert.Equal("@maya_lind", dto.GetProperty("handle").GetString());
        Assert.Equal("https://cdn.example.com/sample.jpg", dto.GetProperty("avatarUrl").GetString());
        // The provider's user id is checked on the stored row rather than in the response.
        var row = app.Db(db => db.SocialAccounts.Single(a => a.Id == dto.GetProperty("id").GetGuid()));
        Assert.Equal("tt-3001", row.ProviderUserId);

        // Posting an empty body to test-connection and getting ok true is what shows that the
        // token saved at connect time is usable.
        var test = await (await app.App().PostAsync($"/api/social-accounts/{row.Id}/test-connection", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(test.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Publishing_to_TikTok_uploads_videos_both_ways_and_pulls_photos()
    {
        var id = await ConnectAsync("maya");
        // This snapshot is taken before publishing because other tests in the class may already
        // have put posts on this account.
        var before = Titles(await LivePostsAsync(id));

        var video = await PublishAsync(id, ("caption", "Sunset ride"), ("postType", "video"), ("videoUrls", "https://cdn.example.com/sample.mp4"));
        Assert.Equal(HttpStatusCode.OK, video.StatusCode);
        var publishId = (await video.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("externalId").GetString()!;
        // The external id's prefix is asserted exactly as the stub issues it. The photo post below
        // expects a different prefix, and the stored row records postType video.
        Assert.StartsWith("v_pub_file~", publishId);
        Assert.Equal("video", app.Db(db => db.PublishedPosts.Single(p => p.ExternalId == publishId).PostType));

        // With no postType and only mediaUrls, the request takes the photo path, which the test
        // name calls pulling, as opposed to uploading the video.
        var photos = await PublishAsync(id, ("caption", "Gallery day"), ("mediaUrls", "https://cdn.example.com/sample.jpg"));
        Assert.Equal(HttpStatusCode.OK, photos.StatusCode);
        Assert.StartsWith("p_pub_url~", (await photos.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("externalId").GetString());

        var live = await LivePostsAsync(id);
        // The newest post comes first: the photo post, then the video, then whatever was there
        // before.
        Assert.Equal(["Gallery day", "Sunset ride", .. before], Titles(live).Take(before.Length + 2));
        Assert.Equal("https://cdn.example.com/sample.jpg", live.GetProperty("posts")[0].GetProperty("fullPicture").GetString());

        // The inbox upload (directPost false) waits in the creator's inbox: a publish_id, nothing new in the list.
        using var scope = app.Services.CreateScope();
        // The service is resolved from a new scope and called directly, with directPost false and
        // a default cancellation token.
        var inbox = await scope.ServiceProvider.GetRequiredService<ITikTokPublishService>()
            .PublishVideoAsync(Guid.Parse(id), "For later", "https://cdn.example.com/sample.mp4", directPost: false, default);
        Assert.True(inbox.Ok, inbox.Error);
        Assert.StartsWith("v_pub_file~", inbox.ExternalId);
        Assert.DoesNotContain("For later", Titles(await LivePostsAsync(id)));
    }

    [Fact]
    public async Task TikTok_live_posts_are_listed_newest_first_with_counts_and_deleted()
    {
        var id = await ConnectAsync("leo");
        var posts = (await app.App().GetFromJsonAsync<JsonElement>($"/api/social-accounts/{id}/posts")).GetProperty("items");
        // The stored posts table for this login lists the two seeded ids, with the higher one
        // first.
        Assert.Equal(["7302000000000000022", "7302000000000000021"], posts.EnumerateArray().Select(p => p.GetProperty("externalId").GetString()));

        var live = await LivePostsAsync(id);
        var newest = live.GetProperty("posts")[0];
        Assert.Equal("New lens", newest.GetProperty("message").GetString());
        Assert.Equal(95, newest.GetProperty("stats").GetProperty("likes").GetInt32());
        Assert.Equal(2800, newest.GetProperty("stats").GetProperty("views").GetInt32());
        Assert.Equal("https://www.tiktok.com/@leo/video/7302000000000000022", newest.GetProperty("permalinkUrl").GetString());

        var client = app.App();
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/social-accounts/{id}/live-posts/7302000000000000022")).StatusCode);
        Assert.Equal(["Studio tour"], Titles(await LivePostsAsync(id)));
        // Deleting the same id twice passes the platform's error on as a 400 with invalid_params
        // in the body, not as a 404.
        var again = await client.DeleteAsync($"/api/social-accounts/{id}/live-posts/7302000000000000022");
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Contains("invalid_params", await again.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Each case gives a URL the video step cannot use, plus the expected error prefix and detail.
    /// The HTML page fails at the platform's upload, while the missing file fails when it is
    /// fetched, with the 404 and the file name in the message.
    /// </summary>
    [Theory]
    [InlineData("https://cdn.example.com/page.html", "TikTok video upload failed (400)", "invalid_file_upload")]
    [InlineData("https://cdn.example.com/missing.mp4", "Could not fetch video (404)", "missing.mp4")]
    public async Task A_TikTok_video_that_cannot_be_uploaded_fails_with_the_reason(string videoUrl, string error, string detail)
    {
        var id = await ConnectAsync("maya");
        var resp = await PublishAsync(id, ("caption", "Broken"), ("postType", "reel"), ("videoUrls", videoUrl));
        Assert.Equal(HttpStatusCode.BadRequest, resp.StatusCode);
        var message = (await resp.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()!;
        Assert.StartsWith(error, message);
        Assert.Contains(detail, message);
        // A failed publish must leave nothing on the account's live listing.
        Assert.DoesNotContain("Broken", Titles(await LivePostsAsync(id)));
    }

    [Fact]
    public async Task A_TikTok_token_the_platform_no_longer_knows_is_reported_by_every_call()
    {
        var id = await ConnectAsync("leo");
        var client = app.App();
        // The token is stored encrypted, so the app's own ITokenEncryption decrypts it before the
        // stub is told to expire it.
        var token = app.Db(db => db.SocialAccounts.Single(a => a.Id == Guid.Parse(id)).AccessTokenCipher);
        using (var scope = app.Services.CreateScope())
            app.World.SignIn("tiktok").Expire(scope.ServiceProvider.GetRequiredService<ITokenEncryption>().Decrypt(token));

        // Every call from here on carries the expired token, and publish, live listing and
        // test-connection each report the failure in their own shape.
        var publish = await PublishAsync(id, ("caption", "Late"), ("mediaUrls", "https://cdn.example.com/sample.jpg"));
        Assert.Equal(HttpStatusCode.BadRequest, publish.StatusCode);
        Assert.StartsWith("TikTok access_token_invalid:", (await publish.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        var live = await LivePostsAsync(id);
        // GetFromJsonAsync would throw on a failing status, so the live listing here answers with
        // success, an empty posts array and an error string.
        Assert.Empty(live.GetProperty("posts").EnumerateArray());
        Assert.Contains("access_token_invalid", live.GetProperty("error").GetString());
        var test = await (await client.PostAsync($"/api/social-accounts/{id}/test-connection", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(test.GetProperty("ok").GetBoolean());
    }
}
