/*
 * Canva connection lifecycle: build an authorize URL, turn the callback's code and state into a
 * connection, then get an access token, read the connection, or disconnect.
 */
using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

public interface ICanvaOAuthService
{
    Task<string> BuildAuthorizeUrlAsync(string returnUrl, CancellationToken ct);
    Task<CanvaConnection> HandleCallbackAsync(string code, string state, CancellationToken ct);
    Task<string> GetValidAccessTokenAsync(CancellationToken ct);
    Task<CanvaConnection?> GetConnectionAsync(CancellationToken ct);
    Task DisconnectAsync(CancellationToken ct);
}
