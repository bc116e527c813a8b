namespace SocialPosting.Api.Services;

/// <summary>
/// Server-side helpers for the TikTok Business API: list accessible
/// advertisers and create the campaign+ad-group+ad+creative chain that
/// TikTok requires for a working in-feed ad.
/// </summary>
public interface ITikTokAdsService
{
    Task<object> ListAdvertisersAsync(string accessToken);

    /// <summary>List campaigns within an advertiser.</summary>
    Task<object> ListCampaignsAsync(string accessToken, string advertiserId);

    /// <summary>Full Campaign → Ad Group → Ad → Creative pipeline.</summary>
    Task<object> CreateFullCampaignAsync(string accessToken, CreateTikTokCampaignDto dto);

    /// <summary>Update status (ENABLE / DISABLE) on campaign / adgroup / ad.</summary>
    Task<object> UpdateStatusAsync(string accessToken, string advertiserId, string campaignId, string status);

    /// <summary>One-shot insights pulled from the Reporting API.</summary>
    Task<object> GetInsightsAsync(string accessToken, string advertiserId, string since, string until);
}
