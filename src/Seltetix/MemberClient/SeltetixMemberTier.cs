using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Seltetix.MemberClient;

/// <summary>
/// 会员层级。
/// </summary>
public enum SeltetixMemberTier
{
    /// <summary>
    /// Values rise with membership level.
    /// </summary>
    Guest = 0,
    Free = 1,
    Paid = 2,
}
