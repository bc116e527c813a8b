/*
 * Maps the posting service's entities to EF Core tables and declares their indexes, some unique,
 * in OnModelCreating. Callers query and save through the typed sets below.
 */
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Data;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<SocialAccount> SocialAccounts => Set<SocialAccount>();
    public DbSet<OAuthStateRecord> OAuthStates => Set<OAuthStateRecord>();
    public DbSet<CanvaConnection> CanvaConnections => Set<CanvaConnection>();
    public DbSet<PostDraft> PostDrafts => Set<PostDraft>();
    public DbSet<PublishedPost> PublishedPosts => Set<PublishedPost>();
    public DbSet<PostMetricSnapshot> PostMetricSnapshots => Set<PostMetricSnapshot>();
    public DbSet<AccountMetricSnapshot> AccountMetricSnapshots => Set<AccountMetricSnapshot>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // A given provider user can be stored only once per platform, so inserting a second row
        // with the same pair fails when saving.
        b.Entity<SocialAccount>()
            .HasIndex(a => new { a.Platform, a.ProviderUserId })
            .IsUnique();

        b.Entity<OAuthStateRecord>().HasIndex(s => s.CreatedAt);
        b.Entity<CanvaConnection>().HasIndex(c => c.CanvaUserId).IsUnique();
        // The composite index serves lookups by owner, with the update time as the second key.
        b.Entity<PostDraft>().HasIndex(d => new { d.OwnerEmail, d.UpdatedAt });

        b.Entity<PublishedPost>().HasIndex(p => new { p.AccountId, p.PublishedAt });
        // An external id may repeat across platforms but not within one, so recording the same
        // provider post twice fails.
        b.Entity<PublishedPost>().HasIndex(p => new { p.Platform, p.ExternalId }).IsUnique();
        b.Entity<PostMetricSnapshot>().HasIndex(s => new { s.PublishedPostId, s.CapturedAt });
        b.Entity<AccountMetricSnapshot>().HasIndex(s => new { s.AccountId, s.CapturedAt });
    }
}
