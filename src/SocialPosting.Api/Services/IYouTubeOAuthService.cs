/*
 * YouTube sign-in: build an authorize URL from a return URL, then turn the callback's code and
 * state into one SocialAccount.
 */
using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

public interface IYouTubeOAuthService
{
    Task<string> BuildAuthorizeUrlAsync(string returnUrl, CancellationToken ct);
    Task<SocialAccount> HandleCallbackAsync(string code, string state, CancellationToken ct);
}
