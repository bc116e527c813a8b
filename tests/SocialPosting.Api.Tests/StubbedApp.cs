using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using PlatformStub;
using SocialPosting.Api.Data;

namespace SocialPosting.Api.Tests;

/// The real program on a temporary SQLite file, with every outbound call going to an in-process
/// PlatformStub (seeded from TestData/seed.json) as proxy, trusting only its CA.
public sealed class StubbedApp : WebApplicationFactory<Program>
{
    /// <summary>
    /// Each fixture gets its own directory, holding the SQLite file and the stub's CA certificate.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("sp-tests-").FullName;
    private readonly WebApplication _stub;
    private readonly X509Certificate2 _ca;
    private readonly int _port;

    public StubbedApp()
    {
        var caFile = Path.Combine(_dir, "ca.pem");
        // Port 0 lets the OS choose a free port, which is read back from Urls below.
        _stub = StubServer.Build(["--port", "0", "--seed", Path.Combine(AppContext.BaseDirectory, "TestData", "seed.json"), "--ca-out", caFile]);
        // A constructor cannot await, so startup is waited on synchronously.
        _stub.StartAsync().GetAwaiter().GetResult();
        _port = new Uri(_stub.Urls.First()).Port;
        _ca = X509Certificate2.CreateFromPem(File.ReadAllText(caFile));
        World = _stub.Services.GetRequiredService<World>();
        // Redirects are not followed so that ConnectAsync can read the consent Location header.
        Browser = new HttpClient(Handler(redirects: false));
    }

    /// The stand-in's world, to look at or change what the platforms hold.
    public World World { get; }

    /// A browser: reaches the platform hosts through the stand-in, follows no redirects.
    public HttpClient Browser { get; }

    public string DbPath => Path.Combine(_dir, "app.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={DbPath}");
        // Every HttpClient the app builds goes through the stub proxy and follows redirects,
        // unlike Browser.
        builder.ConfigureTestServices(s => s.ConfigureHttpClientDefaults(h => h.ConfigurePrimaryHttpMessageHandler(() => Handler(redirects: true))));
    }

    private SocketsHttpHandler Handler(bool redirects) => new()
    {
        Proxy = new WebProxy($"http://127.0.0.1:{_port}"),
        UseProxy = true,
        AllowAutoRedirect = redirects,
        SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = (_, cert, _, errors) => Trusted(cert, errors) },
    };

    private bool Trusted(X509Certificate? cert, SslPolicyErrors errors)
    {
        // Chain errors are expected because the stub CA is not in the system store, and the chain
        // is rebuilt below against it. Any other error, such as a name mismatch or a missing
        // certificate, is rejected.
        if (cert is null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None) return false;
        using var chain = new X509Chain();
        // Only _ca counts as a root, and system roots are ignored.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(_ca);
        // No revocation lookup is made while building the chain.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(new X509Certificate2(cert));
    }

    /// An app client that follows no redirects.
    public HttpClient App() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// Connect as a browser would: the app's authorize URL, the platform's consent redirect, the app's callback.
    /// Returns the callback page's payload ({ ok, error, payload }).
    public async Task<JsonElement> ConnectAsync(string platform, string? loginHint = null)
    {
        var app = App();
        var auth = await app.GetFromJsonAsync<JsonElement>($"/api/oauth/{platform}/authorize");
        // Either "url" or "authorizeUrl" is accepted as the field name.
        var url = (auth.TryGetProperty("url", out var u) ? u : auth.GetProperty("authorizeUrl")).GetString()!;
        // Appending with "&" needs the authorize URL to already carry a query.
        if (loginHint is not null) url += "&login_hint=" + Uri.EscapeDataString(loginHint);
        var consent = await Browser.GetAsync(url);
        Assert.Equal(HttpStatusCode.Redirect, consent.StatusCode);
        // Only the path and query are sent, because the app client talks to the in-memory server,
        // not to the redirect's host.
        return CallbackPayload(await app.GetStringAsync(consent.Headers.Location!.PathAndQuery));
    }

    /// Connects and asserts that it worked; returns the connected accounts' ids by display name.
    public async Task<Dictionary<string, Guid>> ConnectedAsync(string platform, string? loginHint = null)
    {
        var result = await ConnectAsync(platform, loginHint);
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
        var payload = result.GetProperty("payload");
        // A connect may answer with one account object or with an array of them.
        var rows = payload.ValueKind == JsonValueKind.Array ? payload.EnumerateArray().ToArray() : [payload];
        // ToDictionary throws if two accounts share a display name.
        return rows.ToDictionary(a => a.GetProperty("displayName").GetString()!, a => a.GetProperty("id").GetGuid());
    }

    /// The message of an { error } answer.
    public static async Task<string?> ErrorOf(HttpResponseMessage resp) =>
        (await resp.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString();

    /// The JSON that an OAuth callback page posts back to its opener.
    public static JsonElement CallbackPayload(string html)
    {
        // If the marker is missing, IndexOf gives -1 and start becomes 13, so the parse reads the
        // wrong text. The payload must end with ";\n" exactly, so a ";\r\n" ending is not found.
        var start = html.IndexOf("var payload = ", StringComparison.Ordinal) + "var payload = ".Length;
        var end = html.IndexOf(";\n", start, StringComparison.Ordinal);
        // Clone gives an element that no longer depends on the parsed document.
        return JsonDocument.Parse(html[start..end]).RootElement.Clone();
    }

    /// Runs against the app's database.
    public T Db<T>(Func<AppDbContext, T> query)
    {
        // The scope is disposed on return, so the query must materialise its results (ToList,
        // Single, Count) before returning.
        using var scope = Services.CreateScope();
        return query(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    public override async ValueTask DisposeAsync()
    {
        // The app is stopped before the stub it calls. A failed delete leaves the directory behind
        // rather than failing the run.
        await base.DisposeAsync();
        await _stub.DisposeAsync();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
