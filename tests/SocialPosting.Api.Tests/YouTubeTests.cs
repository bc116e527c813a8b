/*
 * Covers the YouTube integration: connecting a Google login to its channel, publishing videos and
 * shorts with metadata, reading and writing channel settings, and listing, editing and deleting
 * live videos. EndToken stages token expiry at the stub, in the stored row or both, so each test
 * can show whether the app refreshes before a call or only after a 401. StoredVideo reads what was
 * stored straight from the stub's world instead of going through the app.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Tests;

public class YouTubeTests(StubbedApp app) : IClassFixture<StubbedApp>
{
    /// <summary>
    /// Both URLs point at the stub's sample media, used as the upload source and as the thumbnail.
    /// </summary>
    private const string Video = "https://cdn.example.com/sample.mp4", Thumbnail = "https://cdn.example.com/sample.jpg";

    [Fact]
    public async Task Connect_youtube_stores_the_users_channel()
    {
        // The login hint picks which seeded Google user consents, so each email in this class
        // selects a different seeded case, such as a user without a channel.
        var result = await app.ConnectAsync("youtube", "sam@example.com");
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
        var dto = result.GetProperty("payload");
        Assert.Equal("Sam Cooks", dto.GetProperty("displayName").GetString());
        Assert.Equal("@sam_cooks", dto.GetProperty("handle").GetString());
        var id = dto.GetProperty("id").GetGuid();
        var row = app.Db(db => db.SocialAccounts.Single(a => a.Id == id));
        // The row keeps the channel id as the provider user id, with status active.
        Assert.Equal(("youtube", "UCsamOrtizCooks00000002", "active"), (row.Platform, row.ProviderUserId, row.Status));
        Assert.NotNull(row.RefreshTokenCipher);
        // The thirty-minute margin demands an expiry well in the future, not one merely later than
        // now.
        Assert.True(row.TokenExpiresAt > DateTime.UtcNow.AddMinutes(30));

        var test = await (await app.App().PostAsync($"/api/social-accounts/{id}/test-connection", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
    }

    [Fact]
    public async Task A_google_account_without_a_channel_gets_the_clear_error()
    {
        var result = await app.ConnectAsync("youtube", "noah@example.com");
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.StartsWith("The Google account you authorized does not have a YouTube channel.", result.GetProperty("error").GetString());
        // The failed callback still consumes its OAuth state row, so no youtube state remains.
        Assert.False(app.Db(db => db.OAuthStates.Any(s => s.Platform == "youtube")), "the failed callback's state is used up");
    }

    [Fact]
    public async Task Publish_uploads_a_video_and_a_short_with_their_metadata_refreshing_an_expired_token_first()
    {
        var id = await ConnectAsync("sam@example.com");
        // The token is ended both at the stub and in the row, so the app sees it as expired and
        // refreshes before uploading. The changed token asserted below confirms this.
        var oldToken = EndToken(id, atGoogle: true, inDb: true);

        // The tags carry a leading # and surrounding spaces, and they are stored as ramen and
        // weeknight, so both are stripped.
        var meta = new { title = "Ten minute ramen", tags = new[] { "#ramen", " weeknight " }, categoryId = "26", privacyStatus = "unlisted", thumbnailUrl = Thumbnail };
        var video = await PublishAsync(id, "video", "Ramen night\nThe full recipe.", JsonSerializer.Serialize(meta));
        Assert.Equal(HttpStatusCode.OK, video.StatusCode);
        var body = await video.Content.ReadFromJsonAsync<JsonElement>();
        var videoId = body.GetProperty("externalId").GetString()!;
        Assert.Equal("https://www.youtube.com/watch?v=" + videoId, body.GetProperty("externalUrl").GetString());
        // warning is present but null because the thumbnail was accepted.
        Assert.Equal(JsonValueKind.Null, body.GetProperty("warning").ValueKind);
        var stored = StoredVideo(videoId);
        Assert.Equal("Ten minute ramen", (string?)stored["snippet"]!["title"]);
        Assert.Equal("Ramen night\nThe full recipe.", (string?)stored["snippet"]!["description"]);
        Assert.Equal(["ramen", "weeknight"], stored["snippet"]!["tags"]!.AsArray().Select(t => (string?)t));
        Assert.Equal(("26", "unlisted"), ((string?)stored["snippet"]!["categoryId"], (string?)stored["status"]!["privacyStatus"]));
        // The stored file size must equal the sample file's length, which shows the whole video
        // reached the stub.
        Assert.Equal(new FileInfo(Path.Combine(app.World.MediaDir, "sample.mp4")).Length, (long)stored["fileDetails"]!["fileSize"]!);
        Assert.NotNull(stored["customThumbnail"]);

        var row = app.Db(db => db.SocialAccounts.Single(a => a.Id == id));
        Assert.NotEqual(oldToken, app.Services.GetRequiredService<ITokenEncryption>().Decrypt(row.AccessTokenCipher));
        Assert.True(row.TokenExpiresAt > DateTime.UtcNow.AddMinutes(30));

        // Without ytMeta, a reel becomes a short whose title is the caption plus #Shorts, with
        // privacy public and a URL under the shorts path.
        var shortResp = await PublishAsync(id, "reel", "Knife skills in 30 seconds", null);
        var shortBody = await shortResp.Content.ReadFromJsonAsync<JsonElement>();
        var shortId = shortBody.GetProperty("externalId").GetString()!;
        Assert.Equal("https://www.youtube.com/shorts/" + shortId, shortBody.GetProperty("externalUrl").GetString());
        Assert.Equal("Knife skills in 30 seconds #Shorts", (string?)StoredVideo(shortId)["snippet"]!["title"]);
        Assert.Equal("public", (string?)StoredVideo(shortId)["status"]!["privacyStatus"]);
        // Ordering by type makes the check independent of insert order, and the account filter
        // keeps other tests' rows out.
        Assert.Equal(["reel", "video"], app.Db(db => db.PublishedPosts.Where(p => p.AccountId == id).Select(p => p.PostType).OrderBy(t => t).ToList()));
    }

    [Fact]
    public async Task Publish_error_paths_thumbnail_rejected_by_an_unverified_channel_and_no_refresh_token()
    {
        // This login's channel is seeded so that the thumbnail is refused. The publish still
        // succeeds, with a warning and no customThumbnail stored.
        var id = await ConnectAsync("lea@example.com");
        var resp = await PublishAsync(id, "video", "Lisbon in a day", JsonSerializer.Serialize(new { thumbnailUrl = Thumbnail }));
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
        Assert.StartsWith("Video uploaded, but YouTube rejected the custom thumbnail because the channel isn't verified.", body.GetProperty("warning").GetString());
        Assert.Null(StoredVideo(body.GetProperty("externalId").GetString()!)["customThumbnail"]);

        // The refresh token is cleared and the row is expired while the stub's token stays valid,
        // which forces a refresh that cannot happen, so the publish fails before any upload.
        app.Db(db => { db.SocialAccounts.Single(a => a.Id == id).RefreshTokenCipher = null; return db.SaveChanges(); });
        EndToken(id, atGoogle: false, inDb: true);
        var failed = await PublishAsync(id, "video", "Porto at night", null);
        Assert.Equal(HttpStatusCode.BadRequest, failed.StatusCode);
        Assert.Equal("Could not refresh YouTube token: Access token expired and no refresh token on file. Reconnect the YouTube account.",
            (await failed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Page_settings_are_read_and_written_refreshing_once_on_401()
    {
        var id = await ConnectAsync("maya@example.com");
        // Only the stub's token is ended, so the row still looks valid. The app sends the token,
        // gets a 401, refreshes once and retries, which is why the token stored afterwards
        // differs.
        var oldToken = EndToken(id, atGoogle: true, inDb: false);
        var client = app.App();
        var read = await client.GetFromJsonAsync<JsonElement>($"/api/social-accounts/{id}/page-settings");
        Assert.Equal("Maya Makes", read.GetProperty("name").GetString());
        Assert.Equal(("SE", "https://yt3.googleusercontent.com/banner-maya"), (read.GetProperty("about").GetString(), read.GetProperty("coverPhotoUrl").GetString()));
        Assert.NotEqual(oldToken, app.Services.GetRequiredService<ITokenEncryption>().Decrypt(app.Db(db => db.SocialAccounts.Single(a => a.Id == id)).AccessTokenCipher));

        var write = await client.PatchAsJsonAsync($"/api/social-accounts/{id}/page-settings",
            new { name = "Maya Builds", description = "Furniture and jigs.", about = "NO", coverPhotoUrl = "https://cdn.example.com/sample.png" });
        Assert.Equal(HttpStatusCode.NoContent, write.StatusCode);
        var after = await client.GetFromJsonAsync<JsonElement>($"/api/social-accounts/{id}/page-settings");
        Assert.Equal(("Maya Builds", "Furniture and jigs.", "NO"),
            (after.GetProperty("name").GetString(), after.GetProperty("description").GetString(), after.GetProperty("about").GetString()));
        // The new banner gets a new URL under the same prefix, so only the prefix and the change
        // are checked, not an exact value.
        Assert.StartsWith("https://yt3.googleusercontent.com/banner-", after.GetProperty("coverPhotoUrl").GetString());
        Assert.NotEqual(read.GetProperty("coverPhotoUrl").GetString(), after.GetProperty("coverPhotoUrl").GetString());
        // The new name is also copied into the stored account's display name.
        Assert.Equal("Maya Builds", app.Db(db => db.SocialAccounts.Single(a => a.Id == id).DisplayName));

        // The thumbnail sample is refused as a banner, and the platform's reason comes back behind
        // a "Banner upload:" prefix.
        var smallBanner = await client.PatchAsJsonAsync($"/api/social-accounts/{id}/page-settings", new { coverPhotoUrl = Thumbnail });
        Assert.Equal(HttpStatusCode.BadRequest, smallBanner.StatusCode);
        Assert.StartsWith("Banner upload: The banner image must", (await smallBanner.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Posts_are_listed_live_edited_and_deleted()
    {
        var id = await ConnectAsync("maya@example.com");
        var client = app.App();
        var posts = await client.GetFromJsonAsync<JsonElement>($"/api/social-accounts/{id}/posts");
        // The stored posts table gives each video a thumbnail URL built from its id under the
        // hqdefault path.
        var table = posts.GetProperty("items").EnumerateArray().Single(p => p.GetProperty("externalId").GetString() == "mAyaVid0001");
        Assert.Equal("https://i.ytimg.com/vi/mAyaVid0001/hqdefault.jpg", table.GetProperty("thumbnailUrl").GetString());

        var live = await LivePostsAsync(client, id);
        var tour = live["mAyaVid0002"];
        Assert.Equal(("Shop tour", "unlisted", "22"), (tour.GetProperty("message").GetString(), tour.GetProperty("privacy").GetString(), tour.GetProperty("category").GetString()));
        var stats = live["mAyaVid0001"].GetProperty("stats");
        Assert.Equal((310, 42, 5400), (stats.GetProperty("likes").GetInt32(), stats.GetProperty("comments").GetInt32(), stats.GetProperty("views").GetInt32()));

        // The edit sends title, message and privacyStatus. The title reads back as message and the
        // message as description, while the category, which was not sent, stays 22.
        var edit = await client.PostAsJsonAsync($"/api/social-accounts/{id}/live-posts/mAyaVid0002",
            new { title = "Shop tour 2025", message = "The new bench.", privacyStatus = "public" });
        Assert.Equal(HttpStatusCode.NoContent, edit.StatusCode);
        tour = (await LivePostsAsync(client, id))["mAyaVid0002"];
        Assert.Equal(("Shop tour 2025", "The new bench.", "public", "22"), (tour.GetProperty("message").GetString(),
            tour.GetProperty("description").GetString(), tour.GetProperty("privacy").GetString(), tour.GetProperty("category").GetString()));

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/social-accounts/{id}/live-posts/mAyaVid0001")).StatusCode);
        Assert.DoesNotContain("mAyaVid0001", (await LivePostsAsync(client, id)).Keys);
        // A second delete passes the platform's videoNotFound on as a 400.
        var again = await client.DeleteAsync($"/api/social-accounts/{id}/live-posts/mAyaVid0001");
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Contains("videoNotFound", await again.Content.ReadAsStringAsync());
    }

    private async Task<Guid> ConnectAsync(string email) => (await app.ConnectedAsync("youtube", email)).Values.Single();

    /// Ends the account's access token at Google and/or in the app's row; returns it.
    private string EndToken(Guid id, bool atGoogle, bool inDb) => app.Db(db =>
    {
        var acc = db.SocialAccounts.Single(a => a.Id == id);
        var token = app.Services.GetRequiredService<ITokenEncryption>().Decrypt(acc.AccessTokenCipher);
        // Expiring the token at the stub makes calls with it fail there, even while the row still
        // claims it is valid.
        if (atGoogle) app.World.SignIn("google").Expire(token);
        // An expiry five minutes in the past makes the app treat the token as expired before
        // calling. SaveChanges is needed because Db only runs the lambda.
        if (inDb) { acc.TokenExpiresAt = DateTime.UtcNow.AddMinutes(-5); db.SaveChanges(); }
        return token;
    });

    private Task<HttpResponseMessage> PublishAsync(Guid id, string postType, string caption, string? ytMeta)
    {
        // Every publish sends the same video URL, and only the caption, postType and optional
        // ytMeta JSON vary.
        var form = new MultipartFormDataContent { { new StringContent(caption), "caption" }, { new StringContent(postType), "postType" }, { new StringContent(Video), "videoUrls" } };
        if (ytMeta is not null) form.Add(new StringContent(ytMeta), "ytMeta");
        return app.App().PostAsync($"/api/posts/publish/{id}", form);
    }

    /// <summary>
    /// Searches the videos of every seeded Google user's channel in the stub's world. Users without
    /// a channel or videos drop out through OfType, and Single fails unless exactly one video has
    /// the id.
    /// </summary>
    private JsonObject StoredVideo(string videoId) =>
        app.World.Section("google")["users"]!.AsArray().Select(u => u!["channel"]?["videos"]).OfType<JsonArray>()
            .SelectMany(v => v).OfType<JsonObject>().Single(v => (string?)v["id"] == videoId);

    private static async Task<Dictionary<string, JsonElement>> LivePostsAsync(HttpClient client, Guid id)
    {
        var live = await client.GetFromJsonAsync<JsonElement>($"/api/social-accounts/{id}/live-posts");
        // The error must be JSON null, so a live fetch that failed but still answered cannot pass
        // for an empty or partial list.
        Assert.Equal(JsonValueKind.Null, live.GetProperty("error").ValueKind);
        // The posts are keyed by video id so that tests can pick them regardless of list order,
        // and a duplicate id would throw.
        return live.GetProperty("posts").EnumerateArray().ToDictionary(p => p.GetProperty("id").GetString()!);
    }
}
