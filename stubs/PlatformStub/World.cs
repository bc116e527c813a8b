// Stand-in's world: everything the platform stand-ins know, held in memory and seeded at start from a
// JSON file with one section per platform; what the program writes changes it.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace PlatformStub;

public sealed class World
{
    private long _nextId = 100_000_000_000;
    private readonly ConcurrentDictionary<string, SignIn> _signIns = new();

    public World(JsonObject seed, string mediaDir)
    {
        Seed = seed;
        MediaDir = mediaDir;
    }

    public JsonObject Seed { get; }
    public string MediaDir { get; }

    /// One lock for every change to the world.
    public object Gate { get; } = new();

    /// The seed section of one platform (empty when the seed has none).
    public JsonObject Section(string name) => Seed[name] as JsonObject ?? (JsonObject)(Seed[name] = new JsonObject());

    /// A fresh numeric id, unique across the world.
    public string NewId() => Interlocked.Increment(ref _nextId).ToString();

    /// The sign-in of one platform, over the "users" of its seed section.
    public SignIn SignIn(string platform) => _signIns.GetOrAdd(platform, p => new SignIn(p, Section(p)["users"] as JsonArray ?? new JsonArray()));

    /// Full path of a media file by URL path, null when missing or outside the folder.
    public string? MediaPath(string urlPath)
    {
        var full = Path.GetFullPath(Path.Combine(MediaDir, Uri.UnescapeDataString(urlPath).TrimStart('/')));
        return full.StartsWith(MediaDir + Path.DirectorySeparatorChar) && File.Exists(full) ? full : null;
    }
}
