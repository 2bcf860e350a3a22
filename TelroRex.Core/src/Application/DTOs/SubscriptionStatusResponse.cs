/*
 * Holds a subscription's plan, status, dates and limits as JSON with fixed snake_case names; every
 * property is nullable, so a missing key reads as null.
 */
using System.Text.Json.Serialization;

namespace TelroRex.Core.Application.DTOs;

public sealed class SubscriptionStatusResponse
{
    /// <summary>
    /// System.Text.Json matches these attribute names, not the C# names, so renaming a property
    /// leaves the JSON unchanged.
    /// </summary>
    [JsonPropertyName("plan_type")]
    public string? PlanType { get; init; }

    [JsonPropertyName("plan_name")]
    public string? PlanName { get; init; }

    [JsonPropertyName("plan_sku")]
    public string? PlanSku { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("start_date")]
    public DateTime? StartDate { get; init; }

    [JsonPropertyName("end_date")]
    public DateTime? EndDate { get; init; }

    /// <summary>
    /// Read as given; nothing here computes it from StartDate or EndDate.
    /// </summary>
    [JsonPropertyName("remaining_days")]
    public int? RemainingDays { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("max_bandwidth_gb")]
    public int? MaxBandwidthGb { get; init; }

    [JsonPropertyName("max_connections")]
    public int? MaxConnections { get; init; }

    [JsonPropertyName("server_access_level")]
    public int? ServerAccessLevel { get; init; }

    /// <summary>
    /// Nullable, so a missing value stays distinct from false.
    /// </summary>
    [JsonPropertyName("priority_support")]
    public bool? PrioritySupport { get; init; }
}
