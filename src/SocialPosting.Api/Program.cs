/*
 * Configures and starts the web API. It registers CORS for local front-end origins, a
 * SQLite-backed data context, the HTTP client factory, token encryption, and per-platform OAuth,
 * publishing, ads and analytics services. Before serving, it creates the database schema and adds
 * further tables with idempotent SQL, so databases created earlier also gain them. Requests then
 * pass through routing, CORS, static files, controllers and a health endpoint.
 */
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;
using SocialPosting.Api.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddCors(opt => opt.AddPolicy("AngularDev", policy =>
    policy.SetIsOriginAllowed(origin =>
        {
            // Origins that don't parse as absolute URIs are rejected. Any scheme and port is
            // accepted as long as the host is local, for example a dev server on localhost port
            // 4200.
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var u)) return false;
            // Only the host is compared, so an IPv6 loopback host, which the Uri class reports in
            // brackets, does not match either literal.
            return u.Host is "localhost" or "127.0.0.1";
        })
        .AllowAnyHeader()
        .AllowAnyMethod()
        .AllowCredentials()));

// With no "Default" connection string, SQLite uses a file relative to the process working
// directory.
builder.Services.AddDbContext<AppDbContext>(opt =>
    opt.UseSqlite(builder.Configuration.GetConnectionString("Default") ?? "Data Source=social-posting.db"));

builder.Services.AddHttpClient();
// A single encryption instance is shared by every scoped service below, which are created once per
// request.
builder.Services.AddSingleton<ITokenEncryption, AesGcmTokenEncryption>();
builder.Services.AddScoped<ILinkedInOAuthService, LinkedInOAuthService>();
builder.Services.AddScoped<IFacebookOAuthService, FacebookOAuthService>();
builder.Services.AddScoped<IFacebookPublishService, FacebookPublishService>();
builder.Services.AddScoped<IInstagramOAuthService, InstagramOAuthService>();
builder.Services.AddScoped<IInstagramPublishService, InstagramPublishService>();
builder.Services.AddScoped<IYouTubeOAuthService, YouTubeOAuthService>();
builder.Services.AddScoped<IYouTubePublishService, YouTubePublishService>();
builder.Services.AddScoped<ITikTokOAuthService, TikTokOAuthService>();
builder.Services.AddScoped<ITikTokPublishService, TikTokPublishService>();
builder.Services.AddScoped<ICanvaOAuthService, CanvaOAuthService>();
builder.Services.AddScoped<ICanvaApiService, CanvaApiService>();
builder.Services.AddScoped<IMetaAdsService, MetaAdsService>();
builder.Services.AddScoped<ITikTokAdsService, TikTokAdsService>();
// Only the Facebook implementation is registered for this interface, so every consumer of
// IPlatformAnalyticsService receives it.
builder.Services.AddScoped<IPlatformAnalyticsService, FacebookAnalyticsService>();
builder.Services.AddControllers();
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen();

var app = builder.Build();

// AddDbContext registers the context as scoped, so setup resolves it from a temporary scope that
// is disposed afterwards.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    // EnsureCreated builds the full schema only when the database is missing and leaves an
    // existing one untouched. That is why the following SQL uses IF NOT EXISTS. Its unique index
    // on Platform and ExternalId makes a second insert for the same external post fail.
    db.Database.EnsureCreated();
    // Add new tables without breaking existing databases
    db.Database.ExecuteSqlRaw(@"
        CREATE TABLE IF NOT EXISTS ""CanvaConnections"" (
            ""Id"" TEXT NOT NULL CONSTRAINT ""PK_CanvaConnections"" PRIMARY KEY,
            ""CanvaUserId"" TEXT NOT NULL,
            ""DisplayName"" TEXT NOT NULL,
            ""AccessTokenCipher"" TEXT NOT NULL,
            ""RefreshTokenCipher"" TEXT NULL,
            ""AccessTokenExpiresAt"" TEXT NULL,
            ""Scopes"" TEXT NOT NULL,
            ""ConnectedAt"" TEXT NOT NULL,
            ""UpdatedAt"" TEXT NOT NULL
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ""IX_CanvaConnections_CanvaUserId""
            ON ""CanvaConnections"" (""CanvaUserId"");

        CREATE TABLE IF NOT EXISTS ""PostDrafts"" (
            ""Id"" TEXT NOT NULL CONSTRAINT ""PK_PostDrafts"" PRIMARY KEY,
            ""OwnerEmail"" TEXT NOT NULL,
            ""Title"" TEXT NOT NULL,
            ""Type"" TEXT NOT NULL,
            ""Platforms"" TEXT NOT NULL,
            ""PayloadJson"" TEXT NOT NULL,
            ""CreatedAt"" TEXT NOT NULL,
            ""UpdatedAt"" TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ""IX_PostDrafts_OwnerEmail_UpdatedAt""
            ON ""PostDrafts"" (""OwnerEmail"", ""UpdatedAt"");

        CREATE TABLE IF NOT EXISTS ""PublishedPosts"" (
            ""Id"" TEXT NOT NULL CONSTRAINT ""PK_PublishedPosts"" PRIMARY KEY,
            ""AccountId"" TEXT NOT NULL,
            ""Platform"" TEXT NOT NULL,
            ""ExternalId"" TEXT NOT NULL,
            ""ExternalUrl"" TEXT NULL,
            ""PostType"" TEXT NOT NULL,
            ""CaptionSnippet"" TEXT NOT NULL,
            ""PublishedAt"" TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ""IX_PublishedPosts_AccountId_PublishedAt""
            ON ""PublishedPosts"" (""AccountId"", ""PublishedAt"");
        CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PublishedPosts_Platform_ExternalId""
            ON ""PublishedPosts"" (""Platform"", ""ExternalId"");

        CREATE TABLE IF NOT EXISTS ""PostMetricSnapshots"" (
            ""Id"" TEXT NOT NULL CONSTRAINT ""PK_PostMetricSnapshots"" PRIMARY KEY,
            ""PublishedPostId"" TEXT NOT NULL,
            ""CapturedAt"" TEXT NOT NULL,
            ""Impressions"" INTEGER NOT NULL DEFAULT 0,
            ""Reach"" INTEGER NOT NULL DEFAULT 0,
            ""Views"" INTEGER NOT NULL DEFAULT 0,
            ""Likes"" INTEGER NOT NULL DEFAULT 0,
            ""Comments"" INTEGER NOT NULL DEFAULT 0,
            ""Shares"" INTEGER NOT NULL DEFAULT 0,
            ""Saves"" INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX IF NOT EXISTS ""IX_PostMetricSnapshots_PublishedPostId_CapturedAt""
            ON ""PostMetricSnapshots"" (""PublishedPostId"", ""CapturedAt"");

        CREATE TABLE IF NOT EXISTS ""AccountMetricSnapshots"" (
            ""Id"" TEXT NOT NULL CONSTRAINT ""PK_AccountMetricSnapshots"" PRIMARY KEY,
            ""AccountId"" TEXT NOT NULL,
            ""CapturedAt"" TEXT NOT NULL,
            ""Followers"" INTEGER NOT NULL DEFAULT 0,
            ""Following"" INTEGER NOT NULL DEFAULT 0,
            ""ProfileViews"" INTEGER NOT NULL DEFAULT 0,
            ""MediaCount"" INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX IF NOT EXISTS ""IX_AccountMetricSnapshots_AccountId_CapturedAt""
            ON ""AccountMetricSnapshots"" (""AccountId"", ""CapturedAt"");
    ");
}

// Swagger documents and UI are exposed only in the Development environment.
if (app.Environment.IsDevelopment())
{
    app.UseSwagger();
    app.UseSwaggerUI();
}

app.UseRouting();
// CORS must sit after routing and before controllers are mapped so the named policy applies to
// their endpoints.
app.UseCors("AngularDev");

var contentRoot = app.Environment.ContentRootPath;
var wwwRoot = Path.Combine(contentRoot, "wwwroot");
// Creates wwwroot on first start and does nothing when it already exists.
Directory.CreateDirectory(wwwRoot);

app.UseStaticFiles();
app.MapControllers();

// Returns the current UTC time, showing the process is up without touching the database.
app.MapGet("/health", () => Results.Ok(new { ok = true, time = DateTime.UtcNow }));

// Blocks until the host shuts down.
app.Run();
