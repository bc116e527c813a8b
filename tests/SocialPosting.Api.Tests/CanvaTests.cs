/*
 * Exercises the API's Canva endpoints against the platform stub through one shared StubbedApp. It
 * covers connecting with OAuth, creating designs by preset or size, listing, exporting and
 * deleting them, and recovering from an expired access token. Most tests start with ConnectAsync,
 * which leaves one CanvaConnection row holding encrypted tokens. The token test then edits that
 * row and ends tokens in the stub's Canva sign-in to steer the service into its refresh and error
 * paths. Failures are checked by status code and by the message the API returns.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Tests;

public class CanvaTests(StubbedApp app) : IClassFixture<StubbedApp>
{
    [Fact]
    public async Task Canva_connects_shows_its_status_and_disconnects()
    {
        // Connecting without a login hint consents as the first seeded Canva user, which the
        // status below shows as cv-5001.
        var callback = await app.ConnectAsync("canva");
        Assert.True(callback.GetProperty("ok").GetBoolean());
        var client = app.App();

        var status = await client.GetFromJsonAsync<JsonElement>("/api/canva/status");
        Assert.True(status.GetProperty("connected").GetBoolean());
        Assert.Equal("cv-5001", status.GetProperty("userId").GetString());
        Assert.Equal("Maya Lind", status.GetProperty("displayName").GetString());
        Assert.Contains("design:content:write", status.GetProperty("scopes").GetString());
        // A refresh token must be stored, which the expiry test later relies on.
        Assert.True(app.Db(db => db.CanvaConnections.Single().RefreshTokenCipher) is { Length: > 0 });

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/canva/connection")).StatusCode);
        status = await client.GetFromJsonAsync<JsonElement>("/api/canva/status");
        Assert.False(status.GetProperty("connected").GetBoolean());
        // Disconnecting deletes the connection row rather than blanking its tokens.
        Assert.Equal(0, app.Db(db => db.CanvaConnections.Count()));
    }

    [Fact]
    public async Task Designs_are_created_by_preset_or_size_listed_exported_and_deleted()
    {
        await app.ConnectAsync("canva");
        var client = app.App();
        var deck = await CreateAsync(client, new { presetType = "presentation", title = "Launch deck" });
        var deckId = deck.GetProperty("id").GetString();
        // editUrl is built from the design id in Canva's edit-page form.
        Assert.Equal($"https://www.canva.com/design/{deckId}/edit", deck.GetProperty("editUrl").GetString());
        // With no preset, width and height make a custom design, as the listing below shows.
        var postId = (await CreateAsync(client, new { width = 1080, height = 1350, title = "Feed post" })).GetProperty("id").GetString()!;

        // A limit of 100 asks for enough designs that the two just made and the seeded one appear
        // in one response.
        var designs = (await client.GetFromJsonAsync<JsonElement>("/api/canva/designs?limit=100")).GetProperty("designs")
            .EnumerateArray().ToDictionary(d => d.GetProperty("id").GetString()!);
        Assert.Equal("presentation", designs[deckId!].GetProperty("designType").GetString());
        var post = designs[postId];
        Assert.Equal(("Feed post", "custom", 1080, 1350), (post.GetProperty("title").GetString(), post.GetProperty("designType").GetString(),
            post.GetProperty("width").GetInt32(), post.GetProperty("height").GetInt32()));
        // DAF5001a is a seeded design owned by the connected user. Its creation time comes back as
        // a UTC ISO 8601 string.
        Assert.Equal("2026-01-01T00:00:00.0000000Z", designs["DAF5001a"].GetProperty("createdAt").GetString());
        Assert.False(designs.ContainsKey("DAF5002a")); // another user's design

        // Export answers with an imageUrl that the browser client can download. Its content type
        // must match the png format requested.
        var export = await client.PostAsync($"/api/canva/designs/{postId}/export?format=png", null);
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        var url = (await export.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("imageUrl").GetString();
        var file = await app.Browser.GetAsync(url);
        Assert.Equal("image/png", file.Content.Headers.ContentType?.MediaType);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/canva/designs/{postId}")).StatusCode);
        Assert.DoesNotContain(postId, await client.GetStringAsync("/api/canva/designs?limit=100"));
        // A second delete returns 404, with Canva's design_not_found code in the body.
        var again = await client.DeleteAsync($"/api/canva/designs/{postId}");
        Assert.Equal(HttpStatusCode.NotFound, again.StatusCode);
        Assert.Contains("design_not_found", await again.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_design_needs_a_preset_or_a_size_that_Canva_accepts()
    {
        await app.ConnectAsync("canva");
        var client = app.App();
        // No preset and no size gives 400 with this text.
        var neither = await client.PostAsJsonAsync("/api/canva/designs", new { title = "Nothing" });
        Assert.Equal(HttpStatusCode.BadRequest, neither.StatusCode);
        Assert.Equal("Provide either presetType OR width+height.", (await StubbedApp.ErrorOf(neither)));

        // An unknown preset reaches Canva, which refuses it. The message starts with the failing
        // step and Canva's status.
        var unknown = await client.PostAsJsonAsync("/api/canva/designs", new { presetType = "billboard" });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.StartsWith("Canva create design failed (400).", await StubbedApp.ErrorOf(unknown));
    }

    [Fact]
    public async Task An_export_that_fails_reports_Canvas_error()
    {
        await app.ConnectAsync("canva");
        var client = app.App();
        var docId = (await CreateAsync(client, new { presetType = "doc", title = "Menu" })).GetProperty("id").GetString();

        // A doc cannot be exported as mp4. The API returns 400 with status failed and Canva's
        // error code in the body.
        var video = await client.PostAsync($"/api/canva/designs/{docId}/export?format=mp4", null);
        Assert.Equal(HttpStatusCode.BadRequest, video.StatusCode);
        var body = await video.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("failed", body.GetProperty("status").GetString());
        Assert.Contains("invalid_export_format", body.GetProperty("error").GetString());

        await client.DeleteAsync($"/api/canva/designs/{docId}");
        // Once the design is deleted, the export start itself gets 404 from Canva, which the API
        // reports as 400.
        var gone = await client.PostAsync($"/api/canva/designs/{docId}/export?format=png", null);
        Assert.Equal(HttpStatusCode.BadRequest, gone.StatusCode);
        Assert.StartsWith("Export start failed (404).", await StubbedApp.ErrorOf(gone));
    }

    [Fact]
    public async Task An_expired_token_is_refreshed_and_without_a_refresh_token_the_error_is_clear()
    {
        await app.ConnectAsync("canva");
        var client = app.App();
        var enc = app.Services.GetRequiredService<ITokenEncryption>();
        var before = app.Db(db => db.CanvaConnections.Single().AccessTokenCipher);
        // Ends the current token in the stub and backdates the row's expiry. A later success with
        // a different cipher shows the token was refreshed.
        app.World.SignIn("canva").Expire(enc.Decrypt(before));
        app.Db(db => { db.CanvaConnections.Single().AccessTokenExpiresAt = DateTime.UtcNow.AddMinutes(-5); return db.SaveChanges(); });

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/canva/designs")).StatusCode);
        var after = app.Db(db => db.CanvaConnections.Single());
        Assert.NotEqual(before, after.AccessTokenCipher);
        Assert.True(after.AccessTokenExpiresAt > DateTime.UtcNow);

        // This time the row's expiry stays in the future, and Canva's 401 for the ended token
        // shows up in the API's message.
        app.World.SignIn("canva").Expire(enc.Decrypt(after.AccessTokenCipher));
        var revoked = await client.GetAsync("/api/canva/designs");
        Assert.Equal(HttpStatusCode.BadRequest, revoked.StatusCode);
        Assert.Contains("(401)", await StubbedApp.ErrorOf(revoked));

        app.Db(db =>
        {
            // An expired row without a refresh token gives 400 with a reconnect message.
            var c = db.CanvaConnections.Single();
            (c.AccessTokenExpiresAt, c.RefreshTokenCipher) = (DateTime.UtcNow.AddMinutes(-5), null);
            return db.SaveChanges();
        });
        var noRefresh = await client.GetAsync("/api/canva/designs");
        Assert.Equal(HttpStatusCode.BadRequest, noRefresh.StatusCode);
        Assert.Equal("Canva access token expired and no refresh token is stored. Reconnect.", await StubbedApp.ErrorOf(noRefresh));
    }

    /// <summary>
    /// Posts a design body, fails the test unless the API answers 200, and returns the created
    /// design's JSON.
    /// </summary>
    private static async Task<JsonElement> CreateAsync(HttpClient client, object body)
    {
        var resp = await client.PostAsJsonAsync("/api/canva/designs", body);
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        return await resp.Content.ReadFromJsonAsync<JsonElement>();
    }
}
