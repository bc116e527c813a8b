/*
 * Checks that the app starts against its temporary SQLite file, and that drafts go through a full
 * create, list, read, update and delete cycle over HTTP. Both tests share one fixture per class,
 * so drafts saved by one test stay in the database for the other. Queries are therefore filtered
 * by owner.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SocialPosting.Api.Tests;

public class StartAndDraftsTests(StubbedApp app) : IClassFixture<StubbedApp>
{
    [Fact]
    public async Task Start_answers_health_serves_swagger_and_creates_the_database()
    {
        var client = app.App();
        var health = await client.GetFromJsonAsync<JsonElement>("/health");
        Assert.True(health.GetProperty("ok").GetBoolean());

        var swagger = await client.GetFromJsonAsync<JsonElement>("/swagger/v1/swagger.json");
        Assert.True(swagger.GetProperty("paths").TryGetProperty("/api/drafts", out _));

        Assert.True(File.Exists(app.DbPath));
        // Counting by an owner that no test writes proves the table exists and can be queried,
        // without depending on rows left by the other test.
        Assert.Equal(0, app.Db(db => db.PostDrafts.Count(d => d.OwnerEmail == "nobody@example.com")));
    }

    [Fact]
    public async Task Drafts_are_created_listed_by_owner_read_updated_and_deleted()
    {
        var client = app.App();
        var payload = new { caption = "Spring sale\nAll week long", type = "carousel", platforms = new[] { "facebook", "instagram" } };
        // The title is taken from the caption's first line: "Spring sale\nAll week long" becomes
        // "Spring sale".
        var created = await client.PostAsJsonAsync("/api/drafts", new { ownerEmail = "ana@example.com", payload });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var draft = await created.Content.ReadFromJsonAsync<JsonElement>();
        var id = draft.GetProperty("id").GetString();
        Assert.Equal("Spring sale", draft.GetProperty("title").GetString());
        Assert.Equal("carousel", draft.GetProperty("type").GetString());
        Assert.Equal(["facebook", "instagram"], draft.GetProperty("platforms").EnumerateArray().Select(p => p.GetString()));

        // An empty caption yields the fallback title checked below. This second owner's draft also
        // shows that listing by owner leaves it out of the first owner's list.
        await client.PostAsJsonAsync("/api/drafts", new { ownerEmail = "ben@example.com", payload = new { caption = "" } });
        var mine = await client.GetFromJsonAsync<JsonElement>("/api/drafts?owner=ana@example.com");
        Assert.Equal([id], mine.EnumerateArray().Select(d => d.GetProperty("id").GetString()));
        var bens = await client.GetFromJsonAsync<JsonElement>("/api/drafts?owner=ben@example.com");
        Assert.Equal("Untitled draft", bens[0].GetProperty("title").GetString());

        // The update sends an empty ownerEmail and a payload with no type. The read afterwards
        // shows that the owner is kept, while the type reads back as single instead of the earlier
        // carousel.
        var updated = await client.PutAsJsonAsync($"/api/drafts/{id}", new { ownerEmail = "", payload = new { caption = "Summer sale", platforms = new[] { "tiktok" } } });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        var read = await client.GetFromJsonAsync<JsonElement>($"/api/drafts/{id}");
        Assert.Equal("Summer sale", read.GetProperty("title").GetString());
        Assert.Equal("single", read.GetProperty("type").GetString());
        Assert.Equal("ana@example.com", read.GetProperty("ownerEmail").GetString());
        Assert.Equal("Summer sale", read.GetProperty("payload").GetProperty("caption").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/drafts/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/drafts/{id}")).StatusCode);
        // Once the draft is deleted, an update and a second delete both answer 404, so neither
        // recreates the draft nor counts as success.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"/api/drafts/{id}", new { ownerEmail = "", payload = new { } })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/drafts/{id}")).StatusCode);
    }
}
