/*
 * Immutable result handed to the application after each client call; login and entitlement are
 * derived from Tier rather than stored separately.
 */
namespace Seltetix.MemberClient;

public sealed class SeltetixMemberState
{
    public bool OperationSucceeded { get; init; }
    public SeltetixMemberTier Tier { get; init; }
    public bool IsLoggedIn => Tier != SeltetixMemberTier.Guest;
    public bool IsEntitled => Tier == SeltetixMemberTier.Paid;
    public bool IsOffline { get; init; }
    /// <summary>
    /// Defaults to true like the cache and reply models, and guest states keep this default.
    /// </summary>
    public bool RequiresDeviceBinding { get; init; } = true;
    public string Code { get; init; } = "";
    public string Account { get; init; } = "";
    public string Nickname { get; init; } = "";
    public string AvatarUrl { get; init; } = "";
    public string MemberLevel { get; init; } = "";
    public string ExpireAt { get; init; } = "";
    public string ProductCode { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string AccessState { get; init; } = "guest";
    public string AuthNotice { get; init; } = "";
    public string Price { get; init; } = "";
    public string PriceType { get; init; } = "";
    public string PriceLabel { get; init; } = "";
    public string PurchaseUrl { get; init; } = "";
    public string PurchaseNote { get; init; } = "";
    public IReadOnlyList<string> EnabledModules { get; init; } = Array.Empty<string>();
    public string Message { get; init; } = "";

    /// <summary>
    /// A module is usable only on the Paid tier and only when its code is listed, compared ignoring
    /// case; an offline grace state with Paid tier still passes.
    /// </summary>
    public bool CanUseModule(string moduleCode)
        => IsEntitled && EnabledModules.Any(value => string.Equals(value, moduleCode, StringComparison.OrdinalIgnoreCase));
}
