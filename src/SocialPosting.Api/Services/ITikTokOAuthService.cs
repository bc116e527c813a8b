using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

/// <summary>
/// Handles the TikTok Login Kit v2 OAuth2 dance for both organic posting
/// (video.upload, video.publish, user.info.basic) and ads (Marketing API
/// shares the same OAuth client + access token).
/// </summary>
public interface ITikTokOAuthService
{
    /// <summary>Build the authorize URL and stash state→returnUrl. Caller redirects the browser.</summary>
    Task<string> BuildAuthorizeUrlAsync(string returnUrl, CancellationToken ct);

    /// <summary>Handle the callback: exchange code → persist tokens → return the new social account row.</summary>
    Task<SocialAccount> HandleCallbackAsync(string code, string state, CancellationToken ct);
}
