namespace SocialPosting.Api.Services;

/// <summary>
/// Server-side helpers for Meta (Facebook) Marketing API: enumerate ad
/// accounts and pages so the UI can populate dropdowns, then create a
/// campaign → ad set → ad end-to-end. Calls are made with the caller's
/// short-lived access token (read from the auth_token cookie).
/// </summary>
public interface IMetaAdsService
{
    Task<object> ListAdAccountsAsync();
    Task<object> ListPagesAsync();
    Task<object> ListPixelsAsync();

    /// <summary>List Campaigns inside an Ad Account with inline insights.</summary>
    Task<object> ListCampaignsAsync(string adAccountId);
    /// <summary>List AdSets inside a Campaign with inline insights + targeting.</summary>
    Task<object> ListAdSetsAsync(string campaignId);
    /// <summary>List Ads inside an AdSet with inline insights + creative metadata.</summary>
    Task<object> ListAdsAsync(string adSetId);

    /// <summary>Resolve the FB Page id a Campaign belongs to.</summary>
    Task<string?> GetCampaignPageIdAsync(string campaignId);

    /// <summary>Full Campaign → AdSet → Ad pipeline. Returns ids of created objects.</summary>
    Task<object> CreateFullCampaignAsync(CreateMetaCampaignDto dto);

    /// <summary>Update status (ACTIVE / PAUSED) on any level (campaign / adset / ad).</summary>
    Task<object> UpdateStatusAsync(string objectId, string status);

    /// <summary>Delete any object by id. If the id belongs to a page-feed post, falls back to delete-feed-post.</summary>
    Task<object> DeleteObjectAsync(string objectId);

    /// <summary>Rename campaign / adset / ad.</summary>
    Task<object> RenameObjectAsync(string objectId, string name);

    /// <summary>Duplicate a campaign + all of its ad sets + ads. Returns the new campaign id.</summary>
    Task<object> DuplicateCampaignAsync(string objectId);

    /// <summary>One-shot insights for an ad account (spend / impressions / clicks / reach / ctr / cpc / cpm / freq).</summary>
    Task<object> GetInsightsAsync(string adAccountId, string since, string until, string? level);
}
