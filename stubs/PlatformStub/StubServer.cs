// Stand-in core: an HTTP proxy on 127.0.0.1 that answers CONNECT, then serves TLS for the requested host
// with a certificate from its own CA, and routes each request by Host to a platform stand-in
// (every IPlatformHost in this assembly) or, for any other host, to the media bucket.
using System.Buffers;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace PlatformStub;

/// A platform stand-in: maps its routes, each restricted to its own hosts with RequireHost.
public interface IPlatformHost
{
    void Map(IEndpointRouteBuilder app);
}

public static class StubServer
{
    /// Options (command line): --port 5299 (0 = a free port), --seed file.json, --media folder, --ca-out ca.pem
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var cfg = builder.Configuration;
        var seedFile = cfg["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.sample.json");
        var world = new World(
            JsonNode.Parse(File.ReadAllText(seedFile))!.AsObject(),
            Path.GetFullPath(cfg["media"] ?? Path.Combine(AppContext.BaseDirectory, "media")));
        var ca = new CertAuthority();
        File.WriteAllText(cfg["ca-out"] ?? Path.Combine(Path.GetTempPath(), "platformstub-ca.pem"), ca.Pem);

        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(world);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(cfg["port"] ?? "5299"), listen =>
        {
            listen.Use(next => async conn => { await AcceptConnectAsync(conn); await next(conn); });
            listen.UseHttps(new HttpsConnectionAdapterOptions
            {
                ServerCertificateSelector = (conn, name) => ca.For(name ?? (string)conn!.Items["host"]!),
            });
        }));

        var app = builder.Build();
        foreach (var type in typeof(StubServer).Assembly.GetTypes()
                     .Where(t => typeof(IPlatformHost).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
            ((IPlatformHost)Activator.CreateInstance(type, world)!).Map(app);
        app.MapFallback("{**path}", MediaBucket.Serve);
        return app;
    }

    /// Reads "CONNECT host:443 HTTP/1.1 ... \r\n\r\n" off the raw connection and opens the tunnel.
    private static async Task AcceptConnectAsync(ConnectionContext conn)
    {
        var input = conn.Transport.Input;
        while (true)
        {
            var read = await input.ReadAsync();
            var reader = new SequenceReader<byte>(read.Buffer);
            if (reader.TryReadTo(out ReadOnlySequence<byte> head, "\r\n\r\n"u8))
            {
                var requestLine = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n")[0].Split(' ');
                input.AdvanceTo(reader.Position);
                if (requestLine.Length < 2 || requestLine[0] != "CONNECT")
                {
                    await conn.Transport.Output.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
                    throw new ConnectionAbortedException("Only CONNECT tunnels are served.");
                }
                conn.Items["host"] = requestLine[1].Split(':')[0];
                await conn.Transport.Output.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
                return;
            }
            if (read.IsCompleted) throw new ConnectionAbortedException("Connection closed before CONNECT.");
            input.AdvanceTo(read.Buffer.Start, read.Buffer.End);
        }
    }
}
