using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

public interface IInstagramOAuthService
{
    Task<string> BuildAuthorizeUrlAsync(string returnUrl, CancellationToken ct);

    /// <summary>
    /// Exchange the code, walk the user's Pages, find the one with an attached IG Business
    /// account, and persist BOTH a FB row and an IG row for every connected pair. Returns the IG
    /// rows (those are what the publish path looks up).
    /// </summary>
    Task<IReadOnlyList<SocialAccount>> HandleCallbackAsync(string code, string state, CancellationToken ct);
}
