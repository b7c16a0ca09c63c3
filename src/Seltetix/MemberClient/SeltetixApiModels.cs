/*
 * Shapes of the member server's JSON replies: an envelope with a success flag, a code, a message
 * and an optional payload. The payload carries the token, profile, entitlement, offline-grace and
 * pricing fields. Snake_case keys are mapped with JsonPropertyName, and single-word properties
 * rely on the client's case-insensitive matching.
 */
using System.Text.Json.Serialization;

namespace Seltetix.MemberClient;

/// <summary>
/// Success is false when the key is absent. Code carries the machine-readable reason the client
/// compares, such as TOKEN_EXPIRED.
/// </summary>
internal sealed class SeltetixApiEnvelope
{
    public bool Success { get; set; }
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public SeltetixApiData? Data { get; set; }
}

internal sealed class SeltetixApiData
{
    public string Token { get; set; } = "";
    public string Account { get; set; } = "";
    public string Nickname { get; set; } = "";
    [JsonPropertyName("avatar_url")]
    public string AvatarUrl { get; set; } = "";
    [JsonPropertyName("member_level")]
    public string MemberLevel { get; set; } = "";
    [JsonPropertyName("product_code")]
    public string ProductCode { get; set; } = "";
    [JsonPropertyName("product_name")]
    public string ProductName { get; set; } = "";
    [JsonPropertyName("access_state")]
    public string AccessState { get; set; } = "";
    [JsonPropertyName("is_entitled")]
    public bool IsEntitled { get; set; }
    [JsonPropertyName("feature_tier")]
    public string FeatureTier { get; set; } = "";
    [JsonPropertyName("auth_notice")]
    public string AuthNotice { get; set; } = "";
    [JsonPropertyName("expire_at")]
    public string ExpireAt { get; set; } = "";
    [JsonPropertyName("server_time")]
    public string ServerTime { get; set; } = "";
    [JsonPropertyName("offline_grace_days")]
    public int OfflineGraceDays { get; set; }
    [JsonPropertyName("offline_valid_until")]
    public string OfflineValidUntil { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a reply without this key still ties the cached credentials to the
    /// current machine code.
    /// </summary>
    [JsonPropertyName("requires_device_binding")]
    public bool RequiresDeviceBinding { get; set; } = true;
    public string Price { get; set; } = "";
    [JsonPropertyName("price_type")]
    public string PriceType { get; set; } = "";
    [JsonPropertyName("price_label")]
    public string PriceLabel { get; set; } = "";
    [JsonPropertyName("purchase_url")]
    public string PurchaseUrl { get; set; } = "";
    [JsonPropertyName("purchase_note")]
    public string PurchaseNote { get; set; } = "";
    [JsonPropertyName("enabled_modules")]
    public List<string> EnabledModules { get; set; } = [];
}
