/*
 * Persisted snapshot of one product's session: the tokens, bound machine code, profile and pricing
 * text, access state, and the timestamps that bound offline use. The client rebuilds or patches it
 * after server replies and reads it back on restore.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Seltetix.MemberClient;

internal sealed class SeltetixMemberCache
{
    public string ProductCode { get; set; } = "";
    public string MachineCode { get; set; } = "";
    public bool RequiresDeviceBinding { get; set; } = true;
    public string PassportToken { get; set; } = "";
    public string ProductToken { get; set; } = "";
    public string Account { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
    public string MemberLevel { get; set; } = "";
    public string ExpireAt { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string AccessState { get; set; } = "registered";
    public string AuthNotice { get; set; } = "";
    public string Price { get; set; } = "";
    public string PriceType { get; set; } = "";
    public string PriceLabel { get; set; } = "";
    public string PurchaseUrl { get; set; } = "";
    public string PurchaseNote { get; set; } = "";
    public List<string> EnabledModules { get; set; } = [];
    /// <summary>
    /// The two server times fix the length of the offline grace. The two local "O" timestamps
    /// anchor that grace and detect a clock turned back.
    /// </summary>
    public string ServerTimeUtc { get; set; } = "";
    public string OfflineValidUntilUtc { get; set; } = "";
    public string LastVerifiedLocalUtc { get; set; } = "";
    public string LastSeenLocalUtc { get; set; } = "";
}
