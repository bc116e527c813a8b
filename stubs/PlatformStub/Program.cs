// Stand-in for every outside platform host that Back end calls (Facebook Graph, Instagram, YouTube and
// Google sign-in, TikTok, LinkedIn, Canva, Google News/Trends, media buckets). Not the platforms' code:
// a local HTTPS proxy that answers their calls from an in-memory world. See shared/STUBS.md and README.
namespace PlatformStub;

public static class Program
{
    public static void Main(string[] args) => StubServer.Build(args).Run();
}
