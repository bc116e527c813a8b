/*
 * Drives the API's OAuth connect flow end to end against the stubbed platforms through the shared
 * StubbedApp fixture. AuthorizeAsync asks the API for a platform's authorize URL and pulls out its
 * state. ConsentAsync follows that URL on the stub browser client and keeps the query it is
 * redirected back with. CallbackAsync hands that query to the API callback and unwraps the result
 * payload. The tests then check stored accounts, the accounts listing, page settings and each
 * refusal the callback gives, and the one stub-world edit is put back in a finally block because
 * xUnit shares the fixture across the class.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;

namespace SocialPosting.Api.Tests;

/// LinkedIn connect, the accounts list, TikTok/LinkedIn page settings and the OAuth error paths shared by the Connect jobs.
public class ConnectTests(StubbedApp app) : IClassFixture<StubbedApp>
{
    private async Task<(string Url, string State)> AuthorizeAsync(string platform)
    {
        // Reads the url property of the JSON the authorize endpoint returns; the null-forgiving
        // operator assumes that property is a string.
        var url = (await app.App().GetFromJsonAsync<JsonElement>($"/api/oauth/{platform}/authorize")).GetProperty("url").GetString()!;
        // Captures the state query value up to the next ampersand, e.g. a URL ending
        // ?client_id=x&state=abc&scope=y gives abc; if no state parameter is present the group is
        // empty and an empty string comes back.
        return (url, Regex.Match(url, "[?&]state=([^&]+)").Groups[1].Value);
    }

    /// The platform's consent page; returns the query it redirects back with.
    private async Task<string> ConsentAsync(string url) => (await app.Browser.GetAsync(url)).Headers.Location!.Query.TrimStart('?');

    /// <summary>
    /// The callback is read as a raw string, and StubbedApp.CallbackPayload turns it into the JSON
    /// element whose ok, error and payload properties the tests inspect.
    /// </summary>
    private async Task<JsonElement> CallbackAsync(string platform, string query) =>
        StubbedApp.CallbackPayload(await app.App().GetStringAsync($"/api/oauth/{platform}/callback?{query}"));

    /// <summary>
    /// Returns null when the error property is JSON null; it also serves as the assertion message,
    /// so a failed connect shows the reason.
    /// </summary>
    private static string? Error(JsonElement payload) => payload.GetProperty("error").GetString();

    /// <summary>
    /// Connects one account and returns its id as a string; Single throws if the connect produced
    /// no account or more than one.
    /// </summary>
    private async Task<string> ConnectAsync(string platform, string loginHint) =>
        (await app.ConnectedAsync(platform, loginHint)).Values.Single().ToString();

    [Fact]
    public async Task Connecting_LinkedIn_stores_the_userinfo_profile()
    {
        // The login hint picks which stub user consents, and the profile fields asserted below
        // come from that user's stub data.
        var result = await app.ConnectAsync("linkedin", "li-4001");
        Assert.True(result.GetProperty("ok").GetBoolean(), Error(result));
        var dto = result.GetProperty("payload");
        Assert.Equal("linkedin", dto.GetProperty("platform").GetString());
        Assert.Equal("Maya Lind", dto.GetProperty("displayName").GetString());
        Assert.Equal("@maya", dto.GetProperty("handle").GetString());
        Assert.Equal("https://cdn.example.com/sample.jpg", dto.GetProperty("avatarUrl").GetString());
        Assert.Contains("w_member_social", dto.GetProperty("permissions").EnumerateArray().Select(p => p.GetString()));
        // Reads the stored row to confirm that the provider user id saved for the returned account
        // is the login hint's user.
        Assert.Equal("li-4001", app.Db(db => db.SocialAccounts.Single(a => a.Id == dto.GetProperty("id").GetGuid()).ProviderUserId));
    }

    [Fact]
    public async Task Accounts_are_listed_newest_first_fetched_and_deleted()
    {
        // LinkedIn is connected before TikTok, so newest-first ordering must put TikTok ahead of
        // it.
        var linkedIn = await ConnectAsync("linkedin", "leo@example.com");
        var tikTok = await ConnectAsync("tiktok", "leo");
        var client = app.App();
        var ids = (await client.GetFromJsonAsync<JsonElement>("/api/social-accounts")).EnumerateArray().Select(a => a.GetProperty("id").GetString()).ToList();
        // The first check proves TikTok is listed at all; if LinkedIn were missing, its IndexOf of
        // -1 would make the second check fail.
        Assert.True(ids.IndexOf(tikTok) >= 0 && ids.IndexOf(tikTok) < ids.IndexOf(linkedIn));

        var one = await client.GetFromJsonAsync<JsonElement>($"/api/social-accounts/{linkedIn}");
        Assert.Equal("Leo Park", one.GetProperty("displayName").GetString());
        Assert.Equal("active", one.GetProperty("status").GetString());
        // The encrypted token must not appear in the single-account response.
        Assert.False(one.TryGetProperty("accessTokenCipher", out _));

        // After one delete, both a read and a second delete answer 404 instead of succeeding
        // silently.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/social-accounts/{linkedIn}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/social-accounts/{linkedIn}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/social-accounts/{linkedIn}")).StatusCode);
    }

    [Fact]
    public async Task Page_settings_are_read_for_TikTok_and_LinkedIn_and_writes_refused()
    {
        var tikTok = await ConnectAsync("tiktok", "maya");
        var linkedIn = await ConnectAsync("linkedin", "li-4001");
        var client = app.App();
        var tt = await client.GetFromJsonAsync<JsonElement>($"/api/social-accounts/{tikTok}/page-settings");
        Assert.Equal(("Maya Lind", "https://cdn.example.com/sample.jpg"), (tt.GetProperty("name").GetString(), tt.GetProperty("profilePictureUrl").GetString()));
        // Every capability flag must be false, because TikTok settings are read-only.
        Assert.DoesNotContain(tt.GetProperty("capabilities").EnumerateObject(), c => c.Value.GetBoolean());

        // LinkedIn's reader asks userinfo each time, so a renamed member shows up.
        var member = (JsonObject)app.World.Section("linkedin")["users"]![0]!;
        // Gate is held while the shared stub JSON is changed, so requests handled on server
        // threads do not read it mid-change.
        lock (app.World.Gate) member["name"] = "Maya Lind-Berg";
        // The finally block restores the name because the class fixture, and so this stub world,
        // is shared with the other tests.
        try
        {
            var li = await client.GetFromJsonAsync<JsonElement>($"/api/social-accounts/{linkedIn}/page-settings");
            Assert.Equal("Maya Lind-Berg", li.GetProperty("name").GetString());
        }
        finally { lock (app.World.Gate) member["name"] = "Maya Lind"; }

        // TikTok is tried with PATCH and LinkedIn with POST, so both write verbs are shown to be
        // refused with 400 and a message that names the platform.
        var refusedTikTok = await client.PatchAsJsonAsync($"/api/social-accounts/{tikTok}/page-settings", new { name = "New" });
        Assert.Equal(HttpStatusCode.BadRequest, refusedTikTok.StatusCode);
        Assert.Contains("TikTok doesn't expose a profile-edit API", await refusedTikTok.Content.ReadAsStringAsync());
        var refusedLinkedIn = await client.PostAsJsonAsync($"/api/social-accounts/{linkedIn}/page-settings", new { about = "Hi" });
        Assert.Equal(HttpStatusCode.BadRequest, refusedLinkedIn.StatusCode);
        Assert.Contains("LinkedIn doesn't expose a profile-edit API", await refusedLinkedIn.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_callback_refuses_a_denial_missing_parts_and_unknown_or_used_states()
    {
        // This authorize URL is reused below, so its state stays unused until the granted consent.
        var (url, state) = await AuthorizeAsync("linkedin");
        // A login hint that matches no stub user makes the consent redirect carry a denial instead
        // of a code.
        Assert.Equal("The user denied the request.", Error(await CallbackAsync("linkedin", await ConsentAsync(url + "&login_hint=nobody@example.com"))));
        // These two queries each lack one of code and state, and the message names the platform
        // whose callback was hit.
        Assert.Equal("Missing code or state from LinkedIn.", Error(await CallbackAsync("linkedin", $"state={state}")));
        Assert.Equal("Missing code or state from TikTok.", Error(await CallbackAsync("tiktok", "code=abc")));
        // A well-formed query whose state the API never issued.
        Assert.Equal("OAuth state not found or already used.", Error(await CallbackAsync("linkedin", "code=abc&state=unknown")));

        // The granted query succeeds once; replaying the same query fails because a state is
        // consumed on first use.
        var granted = await ConsentAsync(url);
        Assert.True((await CallbackAsync("linkedin", granted)).GetProperty("ok").GetBoolean());
        Assert.Equal("OAuth state not found or already used.", Error(await CallbackAsync("linkedin", granted)));
    }

    [Fact]
    public async Task A_state_older_than_ten_minutes_is_refused_and_dropped()
    {
        var (url, state) = await AuthorizeAsync("tiktok");
        // Backdating CreatedAt by eleven minutes puts the state past the ten-minute limit without
        // waiting.
        app.Db(db => { db.OAuthStates.Single(s => s.State == state).CreatedAt = DateTime.UtcNow.AddMinutes(-11); return db.SaveChanges(); });
        Assert.Equal("OAuth state expired.", Error(await CallbackAsync("tiktok", await ConsentAsync(url))));
        // The expired state is also removed, so it cannot be retried.
        Assert.False(app.Db(db => db.OAuthStates.Any(s => s.State == state)));
    }

    [Fact]
    public async Task A_failed_token_exchange_surfaces_the_platforms_message()
    {
        // A code already redeemed, offered again with another live state.
        var (first, _) = await AuthorizeAsync("linkedin");
        // Two states are issued; the first is consumed together with the code, which leaves the
        // second live for the replayed code.
        var (_, second) = await AuthorizeAsync("linkedin");
        var granted = await ConsentAsync(first);
        Assert.True((await CallbackAsync("linkedin", granted)).GetProperty("ok").GetBoolean());
        var code = Regex.Match(granted, "code=([^&]+)").Groups[1].Value;
        // The state check passes here, so the refusal comes from the platform's token endpoint,
        // and its 400 body is folded into the error text.
        var reused = Error(await CallbackAsync("linkedin", $"code={code}&state={second}"))!;
        Assert.StartsWith("LinkedIn token exchange failed (400).", reused);
        Assert.Contains("already used", reused);

        // A code given to another redirect_uri.
        var (url, state) = await AuthorizeAsync("linkedin");
        // %2F is an encoded slash, so swapping the callback path makes the stub issue a code bound
        // to a different redirect_uri than the one the API sends when it exchanges the code.
        var elsewhere = await ConsentAsync(url.Replace("%2Fcallback", "%2Felsewhere"));
        code = Regex.Match(elsewhere, "code=([^&]+)").Groups[1].Value;
        Assert.Contains("redirect_uri does not match", Error(await CallbackAsync("linkedin", $"code={code}&state={state}")));

        // A PKCE verifier that does not match the challenge sent to TikTok.
        (url, state) = await AuthorizeAsync("tiktok");
        // Overwriting the stored verifier means the value sent at exchange no longer matches the
        // challenge that was sent at authorize.
        app.Db(db => { db.OAuthStates.Single(s => s.State == state).CodeVerifier = "|not-the-verifier"; return db.SaveChanges(); });
        var pkce = Error(await CallbackAsync("tiktok", await ConsentAsync(url)))!;
        Assert.StartsWith("TikTok token exchange failed (400).", pkce);
        Assert.Contains("code_verifier does not match", pkce);
    }

    [Fact]
    public async Task A_platform_without_client_settings_refuses_to_start_a_connection()
    {
        // WithWebHostBuilder builds a separate host with the TikTok client key blanked, and await
        // using disposes that host at the end of the test, leaving the shared fixture unchanged.
        await using var bare = app.WithWebHostBuilder(b => b.UseSetting("TikTok:ClientKey", ""));
        var resp = await bare.CreateClient().GetAsync("/api/oauth/tiktok/authorize");
        Assert.Equal(HttpStatusCode.BadRequest, resp.StatusCode);
        Assert.StartsWith("TikTok OAuth not configured.", (await resp.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }
}
