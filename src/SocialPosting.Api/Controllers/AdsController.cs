/*
 * Exposes the Meta and TikTok ads services as HTTP endpoints under api/ads. Each action only binds
 * route, query and body values and passes a lambda on. Run awaits that lambda and answers 200 with
 * whatever object it returns, or 400 with the exception message in an error field. TikTok actions
 * first go through RunTikTok, which loads the social account named by the route's GUID, rejects a
 * missing or non-TikTok row, and decrypts its stored token for the call. The database context and
 * the encryption service are used only on that TikTok path.
 */
using Microsoft.AspNetCore.Mvc;
using SocialPosting.Api.Data;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Controllers;

/// <summary>
/// Hands the Meta and TikTok ads services on over HTTP. Meta calls use the
/// connected Facebook user token (found by the service); TikTok calls use the
/// access token of the connected TikTok account named in the route, since the
/// Business API shares the Login Kit token.
/// </summary>
[ApiController]
[Route("api/ads")]
public class AdsController : ControllerBase
{
    private readonly IMetaAdsService _meta;
    private readonly ITikTokAdsService _tiktok;
    private readonly AppDbContext _db;
    private readonly ITokenEncryption _enc;

    public AdsController(IMetaAdsService meta, ITikTokAdsService tiktok, AppDbContext db, ITokenEncryption enc)
    {
        _meta = meta;
        _tiktok = tiktok;
        _db = db;
        _enc = enc;
    }

    // ── Meta ─────────────────────────────────────────────────────────────────

    [HttpGet("meta/adaccounts")]
    public Task<IActionResult> MetaAdAccounts() => Run(() => _meta.ListAdAccountsAsync());

    [HttpGet("meta/pages")]
    public Task<IActionResult> MetaPages() => Run(() => _meta.ListPagesAsync());

    [HttpGet("meta/pixels")]
    public Task<IActionResult> MetaPixels() => Run(() => _meta.ListPixelsAsync());

    [HttpGet("meta/adaccounts/{adAccountId}/campaigns")]
    public Task<IActionResult> MetaCampaigns(string adAccountId) => Run(() => _meta.ListCampaignsAsync(adAccountId));

    [HttpGet("meta/campaigns/{campaignId}/adsets")]
    public Task<IActionResult> MetaAdSets(string campaignId) => Run(() => _meta.ListAdSetsAsync(campaignId));

    [HttpGet("meta/adsets/{adSetId}/ads")]
    public Task<IActionResult> MetaAds(string adSetId) => Run(() => _meta.ListAdsAsync(adSetId));

    /// <summary>
    /// The async lambda wraps the page id in an object, so the body is {"pageId": ...} rather than
    /// a bare JSON string, and a null id from the service comes out as null in that field.
    /// </summary>
    [HttpGet("meta/campaigns/{campaignId}/page-id")]
    public Task<IActionResult> MetaCampaignPageId(string campaignId) =>
        Run(async () => new { pageId = await _meta.GetCampaignPageIdAsync(campaignId) });

    [HttpPost("meta/campaigns")]
    public Task<IActionResult> MetaCreateCampaign([FromBody] CreateMetaCampaignDto dto) =>
        Run(() => _meta.CreateFullCampaignAsync(dto));

    /// <summary>
    /// objectId and the body's Status are forwarded unchanged. Which ids and values are valid is
    /// left to the Meta service, whose errors come back as 400 through Run.
    /// </summary>
    [HttpPost("meta/{objectId}/status")]
    public Task<IActionResult> MetaStatus(string objectId, [FromBody] StatusRequest req) =>
        Run(() => _meta.UpdateStatusAsync(objectId, req.Status));

    [HttpPost("meta/{objectId}/rename")]
    public Task<IActionResult> MetaRename(string objectId, [FromBody] RenameRequest req) =>
        Run(() => _meta.RenameObjectAsync(objectId, req.Name));

    [HttpPost("meta/campaigns/{campaignId}/duplicate")]
    public Task<IActionResult> MetaDuplicate(string campaignId) => Run(() => _meta.DuplicateCampaignAsync(campaignId));

    [HttpDelete("meta/{objectId}")]
    public Task<IActionResult> MetaDelete(string objectId) => Run(() => _meta.DeleteObjectAsync(objectId));

    /// <summary>
    /// since and until are forwarded as given, with no date parsing here. level may be left out,
    /// and it then reaches the service as null.
    /// </summary>
    [HttpGet("meta/adaccounts/{adAccountId}/insights")]
    public Task<IActionResult> MetaInsights(string adAccountId,
        [FromQuery] string since, [FromQuery] string until, [FromQuery] string? level) =>
        Run(() => _meta.GetInsightsAsync(adAccountId, since, until, level));

    // ── TikTok (token of the connected TikTok account) ───────────────────────

    [HttpGet("tiktok/{accountId:guid}/advertisers")]
    public Task<IActionResult> TikTokAdvertisers(Guid accountId) =>
        RunTikTok(accountId, token => _tiktok.ListAdvertisersAsync(token));

    /// <summary>
    /// The guid constraint means a non-GUID account segment matches no route, so such a request
    /// never reaches RunTikTok.
    /// </summary>
    [HttpGet("tiktok/{accountId:guid}/advertisers/{advertiserId}/campaigns")]
    public Task<IActionResult> TikTokCampaigns(Guid accountId, string advertiserId) =>
        RunTikTok(accountId, token => _tiktok.ListCampaignsAsync(token, advertiserId));

    [HttpPost("tiktok/{accountId:guid}/campaigns")]
    public Task<IActionResult> TikTokCreateCampaign(Guid accountId, [FromBody] CreateTikTokCampaignDto dto) =>
        RunTikTok(accountId, token => _tiktok.CreateFullCampaignAsync(token, dto));

    [HttpPost("tiktok/{accountId:guid}/advertisers/{advertiserId}/campaigns/{campaignId}/status")]
    public Task<IActionResult> TikTokStatus(Guid accountId, string advertiserId, string campaignId, [FromBody] StatusRequest req) =>
        RunTikTok(accountId, token => _tiktok.UpdateStatusAsync(token, advertiserId, campaignId, req.Status));

    [HttpGet("tiktok/{accountId:guid}/advertisers/{advertiserId}/insights")]
    public Task<IActionResult> TikTokInsights(Guid accountId, string advertiserId,
        [FromQuery] string since, [FromQuery] string until) =>
        RunTikTok(accountId, token => _tiktok.GetInsightsAsync(token, advertiserId, since, until));

    /// <summary>
    /// Every exception is caught, so upstream API failures, decryption failures and bad input all
    /// surface as 400 with the message, and none is logged here.
    /// </summary>
    private async Task<IActionResult> Run(Func<Task<object>> call)
    {
        try
        {
            return Ok(await call());
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// The lookup and platform check run outside Run, so they answer 404 or 400 with their own
    /// messages, but an exception from the database call itself is not caught here.
    /// </summary>
    private async Task<IActionResult> RunTikTok(Guid accountId, Func<string, Task<object>> call)
    {
        var acc = await _db.SocialAccounts.FindAsync(accountId);
        if (acc is null) return NotFound(new { error = "Account not found." });
        if (acc.Platform != "tiktok") return BadRequest(new { error = "Account is not a TikTok account." });
        // Decrypt is called inside the lambda so that a missing key or corrupt cipher text is
        // caught by Run and reported as 400 instead of escaping the action.
        return await Run(async () => await call(_enc.Decrypt(acc.AccessTokenCipher)));
    }

    /// <summary>
    /// The request bodies bind from JSON, for example {"status":"..."} or {"name":"New name"}, and
    /// neither value is validated here.
    /// </summary>
    public record StatusRequest(string Status);
    public record RenameRequest(string Name);
}
