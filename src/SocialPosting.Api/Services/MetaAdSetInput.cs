/*
 * Immutable record holding one ad set's settings: name, daily budget, target countries, age range,
 * gender code, and start and end times as strings.
 */
using System.ComponentModel.DataAnnotations;

namespace SocialPosting.Api.Services;

/// <summary>
/// The param: target puts each Required attribute on the constructor parameter, not on the
/// generated property.
/// </summary>
public record MetaAdSetInput(
    [param: Required] string Name,
    [param: Required] decimal DailyBudget,
    [param: Required] string[] Countries,
    [param: Required] int AgeMin,
    [param: Required] int AgeMax,
    [param: Required] int Gender,
    [param: Required] string StartTime,
    [param: Required] string EndTime);
