using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

public interface IFacebookOAuthService
{
    /// <summary>Build the Meta login URL and persist (state, return URL).</summary>
    Task<string> BuildAuthorizeUrlAsync(string returnUrl, CancellationToken ct);

    /// <summary>
    /// Exchange code for tokens, list the user's Pages, persist each as a FB SocialAccount.
    /// Returns the persisted accounts (one per Page that the connecting user can manage).
    /// </summary>
    Task<IReadOnlyList<SocialAccount>> HandleCallbackAsync(string code, string state, CancellationToken ct);
}
