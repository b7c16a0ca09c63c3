/*
 * Settings for one member client. RegisterUrl and LoginUrl are built from BaseUrl with the product
 * code escaped into the query, and Timeout is applied to the HTTP client.
 */
namespace Seltetix.MemberClient;

public sealed class SeltetixMemberOptions
{
    public string BaseUrl { get; init; } = "https://member.membership.example";
    public string RegisterUrl => BaseUrl.TrimEnd('/') + "/?mode=register&product=" + Uri.EscapeDataString(ProductCode);
    public string LoginUrl => BaseUrl.TrimEnd('/') + "/?mode=login&product=" + Uri.EscapeDataString(ProductCode);
    public string ProductCode { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string AppVersion { get; init; } = "1.0.0";
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(12);
}
