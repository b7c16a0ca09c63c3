/*
 * Signs a user in to the member server and turns each reply into a SeltetixMemberState for one
 * product, caching it so later launches can restore without a password. Login and registration
 * obtain a passport token under a fixed passport product code. ExchangeEntitlementAsync trades
 * that token for a product token, and SaveOnlineState rebuilds the cache. RestoreAsync checks the
 * machine binding, verifies the cached product token or re-exchanges the passport, and falls back
 * to RestoreOffline on network failure. Denials go through ApplyAuthoritativeDenial, and
 * StateFromCache derives the tier from the cached product token and access state.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Seltetix.MemberClient;

/// <summary>
/// 客户端只能合法访问自己的会员账号，不能列出服务器账号池。
/// 客户端会在本地缓存会员凭据以提升可用性（体验）。
/// 核心保密边界在服务器端：服务器掌握上游 API Key 与实际分配账号，客户端永远看不到这些。
/// 客户端缓存只能提升用户转身离开后的可用性，不能防止恶意修改。
/// </summary>
public sealed class SeltetixMemberClient : IDisposable
{
    /// <summary>
    /// 仅用于换取任意产品 Token 的临时 Passport。不得写入本地缓存。
    /// </summary>
    private const string PassportProductCode = "SELTETIX_PASSPORT";
    private readonly SeltetixMemberOptions options;
    private readonly HttpClient httpClient;
    /// <summary>
    /// True only when the constructor created the HttpClient itself, so Dispose never disposes a
    /// caller's client.
    /// </summary>
    private readonly bool ownsClient;
    /// <summary>
    /// Case-insensitive reading lets single-word properties such as Success and Token bind to
    /// lower-case JSON keys; the same options serialize request bodies.
    /// </summary>
    private readonly JsonSerializerOptions jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public SeltetixMemberClient(SeltetixMemberOptions options, HttpClient? httpClient = null)
    {
        if (string.IsNullOrWhiteSpace(options.ProductCode))
            throw new ArgumentException("必须填写 productCode。", nameof(options));

        this.options = options;
        this.httpClient = httpClient ?? new HttpClient();
        ownsClient = httpClient is null;
        // The timeout is applied to a caller-supplied client as well, replacing whatever it had.
        this.httpClient.Timeout = options.Timeout;
    }

    public SeltetixMemberOptions Options => options;

    /// <summary>
    /// The steps run in order. A missing passport gives Guest, and a machine mismatch deletes the
    /// cache. A cached product token is then verified, and the passport is exchanged only when no
    /// product token is cached. A network failure in either call falls back to the offline restore;
    /// other exceptions propagate.
    /// </summary>
    public async Task<SeltetixMemberState> RestoreAsync(CancellationToken cancellationToken = default)
    {
        var cache = SeltetixMemberCacheStore.Load(options.ProductCode);
        if (cache is null || string.IsNullOrWhiteSpace(cache.PassportToken))
            return Guest("尚未登录轻稳堂会员。");
        // Binding is compared only when the cache records it as required; without binding,
        // MachineCode is stored empty and ignored.
        if (cache.RequiresDeviceBinding && !string.Equals(cache.MachineCode, SeltetixMachineCode.Get(), StringComparison.Ordinal))
        {
            SeltetixMemberCacheStore.Delete(options.ProductCode);
            return Guest("当前电脑与上次登录设备不一致，请重新登录。");
        }

        if (!string.IsNullOrWhiteSpace(cache.ProductToken))
        {
            try
            {
                var response = await VerifyProductTokenAsync(
                    cache.ProductToken,
                    cache.RequiresDeviceBinding,
                    cancellationToken);
                // A success reply without a token is handled like a denial, so the cached product
                // token is dropped instead of kept.
                return response.Success && response.Data is not null && !string.IsNullOrWhiteSpace(response.Data.Token)
                    ? SaveVerifiedProductState(cache, response.Data, response.Message, response.Code)
                    : ApplyAuthoritativeDenial(cache, response);
            }
            catch (Exception ex) when (IsConnectivityFailure(ex))
            {
                return RestoreOffline(cache);
            }
        }
        try
        {
            return await ExchangeEntitlementAsync(cache.PassportToken, cancellationToken);
        }
        catch (Exception ex) when (IsConnectivityFailure(ex))
        {
            return RestoreOffline(cache);
        }
    }

    public async Task<SeltetixMemberState> LoginAsync(
        string account,
        string password,
        CancellationToken cancellationToken = default)
    {
        // The passport request sends an empty machine code; the real machine code goes out only
        // with the product exchange and the verify calls.
        var response = await PostJsonAsync(
            "/api/auth/login.php",
            new
            {
                account,
                password,
                product_code = PassportProductCode,
                machine_code = "",
                app_version = options.AppVersion
            },
            cancellationToken);
        // A failed login returns Guest without touching the cache, so an earlier cached session
        // for this product stays in place.
        if (!response.Success || response.Data is null || string.IsNullOrWhiteSpace(response.Data.Token))
            return Guest(response.Message.Length > 0 ? response.Message : "会员登录失败。", response.Code);
        return await ExchangeEntitlementAsync(response.Data.Token, cancellationToken);
    }

    public async Task<SeltetixMemberState> RegisterAsync(
        string account,
        string password,
        string nickname,
        string recoveryContact = "",
        CancellationToken cancellationToken = default)
    {
        var response = await PostJsonAsync(
            "/api/auth/register.php",
            new
            {
                account,
                password,
                nickname,
                recovery_contact = recoveryContact,
                product_code = PassportProductCode,
                machine_code = "",
                app_version = options.AppVersion
            },
            cancellationToken);
        if (!response.Success || response.Data is null || string.IsNullOrWhiteSpace(response.Data.Token))
            return Guest(response.Message.Length > 0 ? response.Message : "会员注册失败。", response.Code);
        return await ExchangeEntitlementAsync(response.Data.Token, cancellationToken);
    }

    /// <summary>
    /// Skips product-token verification and always re-exchanges the cached passport. Unlike
    /// RestoreAsync it has no offline fallback, so network exceptions reach the caller.
    /// </summary>
    public async Task<SeltetixMemberState> RefreshEntitlementAsync(CancellationToken cancellationToken = default)
    {
        var cache = SeltetixMemberCacheStore.Load(options.ProductCode);
        if (cache is null || string.IsNullOrWhiteSpace(cache.PassportToken))
            return Guest("请先登录轻稳堂会员。");
        return await ExchangeEntitlementAsync(cache.PassportToken, cancellationToken);
    }

    public async Task<SeltetixMemberState> UpdateAvatarAsync(
        string imagePath,
        CancellationToken cancellationToken = default)
    {
        var cache = SeltetixMemberCacheStore.Load(options.ProductCode);
        if (cache is null || string.IsNullOrWhiteSpace(cache.PassportToken))
            return Guest("请先登录轻稳堂会员。");
        // The file is opened before any request, so a missing path throws instead of returning a
        // state.
        await using var stream = File.OpenRead(imagePath);
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(cache.PassportToken), "token");
        form.Add(new StringContent(PassportProductCode), "product_code");
        form.Add(new StringContent(""), "machine_code");
        form.Add(new StringContent(options.AppVersion), "app_version");
        form.Add(new StreamContent(stream), "avatar", Path.GetFileName(imagePath));
        using var response = await httpClient.PostAsync(
            BuildUrl("/api/auth/update_avatar.php"), form, cancellationToken);
        var envelope = await ReadEnvelopeAsync(response, cancellationToken);
        // On failure the cached profile comes back unchanged with the server message. On success
        // only the nickname and avatar change, and the tier is still computed from the cache.
        if (!envelope.Success || envelope.Data is null)
            return StateFromCache(cache, false, envelope.Message);
        cache.Nickname = envelope.Data.Nickname;
        cache.AvatarUrl = AbsoluteUrl(envelope.Data.AvatarUrl);
        SeltetixMemberCacheStore.Save(options.ProductCode, cache);
        return StateFromCache(cache, false, envelope.Message, "", true);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        var cache = SeltetixMemberCacheStore.Load(options.ProductCode);
        if (cache is not null)
        {
            // The product token is revoked before the passport. Both calls swallow every error, so
            // the local cache is deleted even when the server is unreachable.
            await RevokeBestEffortAsync(cache.ProductToken, cancellationToken);
            await RevokeBestEffortAsync(cache.PassportToken, cancellationToken);
        }
        SeltetixMemberCacheStore.Delete(options.ProductCode);
    }

    private async Task<SeltetixMemberState> ExchangeEntitlementAsync(
        string passportToken,
        CancellationToken cancellationToken)
    {
        var response = await PostJsonAsync(
            "/api/auth/product_entitlement.php",
            new
            {
                token = passportToken,
                product_code = options.ProductCode,
                machine_code = SeltetixMachineCode.Get(),
                app_version = options.AppVersion
            },
            cancellationToken);
        // With a cache, the denial patches or wipes it; without one, a guest state carries the
        // server's message and code.
        if (!response.Success || response.Data is null)
        {
            var cache = SeltetixMemberCacheStore.Load(options.ProductCode);
            return cache is null
                ? Guest(response.Message, response.Code)
                : ApplyAuthoritativeDenial(cache, response);
        }

        // Any success replaces the whole cache with the passport passed in, even when the reply
        // says the user is not entitled.
        return SaveOnlineState(passportToken, response.Data, response.Message, response.Code);
    }

    /// <summary>
    /// The codes AUTH_REQUIRED, TOKEN_INVALID and TOKEN_EXPIRED, matched ignoring case, end the
    /// session and delete the cache. Any other code keeps the passport and profile but clears the
    /// product token and modules, so StateFromCache yields Free. The access state becomes "locked"
    /// when the reply gives none, and non-empty notice, expiry and pricing fields overwrite the
    /// cached ones.
    /// </summary>
    private SeltetixMemberState ApplyAuthoritativeDenial(SeltetixMemberCache cache, SeltetixApiEnvelope envelope)
    {
        if (IsPassportAuthenticationFailure(envelope.Code))
        {
            SeltetixMemberCacheStore.Delete(options.ProductCode);
            return Guest(envelope.Message.Length > 0 ? envelope.Message : "登录状态已失效，请重新登录。", envelope.Code);
        }

        cache.ProductToken = "";
        cache.AccessState = envelope.Data?.AccessState is { Length: > 0 } state ? state : "locked";
        cache.EnabledModules = [];
        if (envelope.Data is not null)
        {
            cache.ExpireAt = envelope.Data.ExpireAt.Length > 0 ? envelope.Data.ExpireAt : cache.ExpireAt;
            cache.AuthNotice = envelope.Data.AuthNotice.Length > 0 ? envelope.Data.AuthNotice : cache.AuthNotice;
            cache.Price = envelope.Data.Price.Length > 0 ? envelope.Data.Price : cache.Price;
            cache.PriceType = envelope.Data.PriceType.Length > 0 ? envelope.Data.PriceType : cache.PriceType;
            cache.PriceLabel = envelope.Data.PriceLabel.Length > 0 ? envelope.Data.PriceLabel : cache.PriceLabel;
            cache.PurchaseUrl = envelope.Data.PurchaseUrl.Length > 0 ? envelope.Data.PurchaseUrl : cache.PurchaseUrl;
            cache.PurchaseNote = envelope.Data.PurchaseNote.Length > 0 ? envelope.Data.PurchaseNote : cache.PurchaseNote;
        }
        SeltetixMemberCacheStore.Save(options.ProductCode, cache);
        return StateFromCache(
            cache,
            false,
            envelope.Message.Length > 0 ? envelope.Message : "会员服务器已拒绝当前授权。",
            envelope.Code);
    }

    private static bool IsPassportAuthenticationFailure(string code)
        => string.Equals(code, "AUTH_REQUIRED", StringComparison.OrdinalIgnoreCase)
           || string.Equals(code, "TOKEN_INVALID", StringComparison.OrdinalIgnoreCase)
           || string.Equals(code, "TOKEN_EXPIRED", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The machine code is included only when the cache says binding is required; otherwise an
    /// empty string is sent.
    /// </summary>
    private async Task<SeltetixApiEnvelope> VerifyProductTokenAsync(
        string productToken,
        bool requiresDeviceBinding,
        CancellationToken cancellationToken)
        => await PostJsonAsync(
            "/api/auth/verify.php",
            new
            {
                token = productToken,
                product_code = options.ProductCode,
                machine_code = requiresDeviceBinding ? SeltetixMachineCode.Get() : "",
                app_version = options.AppVersion
            },
            cancellationToken);

    /// <summary>
    /// Builds a new cache instead of patching one, so any field the reply leaves empty becomes
    /// empty, except ProductName, which falls back to the options. The product token is kept only
    /// when IsEntitled, and an empty access state becomes "active" or "locked" from that flag. Both
    /// local timestamps get the same instant, which RestoreOffline later uses as the start of the
    /// offline grace.
    /// </summary>
    private SeltetixMemberState SaveOnlineState(
        string passportToken,
        SeltetixApiData data,
        string message,
        string code)
    {
        var now = DateTimeOffset.UtcNow;
        var cache = new SeltetixMemberCache
        {
            ProductCode = options.ProductCode,
            MachineCode = data.RequiresDeviceBinding ? SeltetixMachineCode.Get() : "",
            RequiresDeviceBinding = data.RequiresDeviceBinding,
            PassportToken = passportToken,
            ProductToken = data.IsEntitled ? data.Token : "",
            Account = data.Account,
            Nickname = data.Nickname,
            AvatarUrl = AbsoluteUrl(data.AvatarUrl),
            MemberLevel = data.MemberLevel,
            ExpireAt = data.ExpireAt,
            ProductName = data.ProductName.Length > 0 ? data.ProductName : options.ProductName,
            AccessState = data.AccessState.Length > 0 ? data.AccessState : (data.IsEntitled ? "active" : "locked"),
            AuthNotice = data.AuthNotice,
            Price = data.Price,
            PriceType = data.PriceType,
            PriceLabel = data.PriceLabel,
            PurchaseUrl = data.PurchaseUrl,
            PurchaseNote = data.PurchaseNote,
            EnabledModules = data.EnabledModules,
            ServerTimeUtc = data.ServerTime,
            OfflineValidUntilUtc = data.OfflineValidUntil,
            LastVerifiedLocalUtc = now.ToString("O"),
            LastSeenLocalUtc = now.ToString("O")
        };
        SeltetixMemberCacheStore.Save(options.ProductCode, cache);
        return StateFromCache(cache, false, message, code, true);
    }

    /// <summary>
    /// Patches the existing cache. Empty profile fields keep their cached values, while the token,
    /// access state, modules, binding and server times are always overwritten from the reply.
    /// Pricing and purchase fields are left as cached.
    /// </summary>
    private SeltetixMemberState SaveVerifiedProductState(
        SeltetixMemberCache cache,
        SeltetixApiData data,
        string message,
        string code)
    {
        var now = DateTimeOffset.UtcNow;
        cache.ProductToken = data.IsEntitled ? data.Token : "";
        cache.Account = data.Account.Length > 0 ? data.Account : cache.Account;
        cache.Nickname = data.Nickname.Length > 0 ? data.Nickname : cache.Nickname;
        cache.AvatarUrl = data.AvatarUrl.Length > 0 ? AbsoluteUrl(data.AvatarUrl) : cache.AvatarUrl;
        cache.MemberLevel = data.MemberLevel.Length > 0 ? data.MemberLevel : cache.MemberLevel;
        cache.ExpireAt = data.ExpireAt.Length > 0 ? data.ExpireAt : cache.ExpireAt;
        cache.RequiresDeviceBinding = data.RequiresDeviceBinding;
        cache.MachineCode = data.RequiresDeviceBinding ? SeltetixMachineCode.Get() : "";
        cache.AccessState = data.IsEntitled ? data.AccessState : "locked";
        cache.EnabledModules = data.IsEntitled ? data.EnabledModules : [];
        cache.AuthNotice = data.AuthNotice.Length > 0 ? data.AuthNotice : cache.AuthNotice;
        cache.ServerTimeUtc = data.ServerTime;
        cache.OfflineValidUntilUtc = data.OfflineValidUntil;
        cache.LastVerifiedLocalUtc = now.ToString("O");
        cache.LastSeenLocalUtc = now.ToString("O");
        SeltetixMemberCacheStore.Save(options.ProductCode, cache);
        return StateFromCache(cache, false, message, code, true);
    }

    /// <summary>
    /// Without a product token the cached profile is shown but the tier stays Free, with no time
    /// checks at all.
    /// </summary>
    private SeltetixMemberState RestoreOffline(SeltetixMemberCache cache)
    {
        if (string.IsNullOrWhiteSpace(cache.ProductToken))
        {
            return StateFromCache(
                cache,
                true,
                "当前无法连接会员服务器，已显示上次登录的会员资料；付费功能仍保持锁定。",
                "OFFLINE_NOT_ENTITLED");
        }

        // All four timestamps must parse, or paid use is locked until an online check succeeds.
        if (!DateTimeOffset.TryParse(cache.ServerTimeUtc, out var entitlementServerTime)
            || !DateTimeOffset.TryParse(cache.OfflineValidUntilUtc, out var offlineValidUntil)
            || !DateTimeOffset.TryParse(cache.LastVerifiedLocalUtc, out var verifiedAt)
            || !DateTimeOffset.TryParse(cache.LastSeenLocalUtc, out var lastSeenAt))
        {
            return LockPaidOffline(cache, "本机没有完整的离线授权记录，请联网验证。", "OFFLINE_CACHE_INVALID");
        }

        // A clock up to five minutes behind the last seen time is tolerated, and anything earlier
        // counts as rollback. Example: last seen 10:00, so now 09:56 passes and 09:54 locks.
        var now = DateTimeOffset.UtcNow;
        // 时间只能在首次联网时采信，之后用单调递增的“最后看到时间”识别回拨。
        if (now < lastSeenAt.AddMinutes(-5))
            return LockPaidOffline(cache, "检测到系统时间明显倒退，请校准时间并联网验证。", "CLOCK_ROLLBACK");

        // The grace length comes only from the two server times, then starts at the local
        // verification instant. Example: server time 10:00 and valid-until three days later give
        // 72 hours; verified locally at 09:30, grace ends three days later at 09:30.
        var remainingAtVerification = offlineValidUntil - entitlementServerTime;
        var absoluteGraceEnd = verifiedAt + remainingAtVerification;
        if (remainingAtVerification <= TimeSpan.Zero || now > absoluteGraceEnd)
            return LockPaidOffline(cache, "离线授权宽限已结束，请联网验证后继续使用付费功能。", "OFFLINE_EXPIRED");

        // The last seen time advances only when grace is granted, which keeps the rollback check
        // moving forward across offline launches.
        cache.LastSeenLocalUtc = now.ToString("O");
        SeltetixMemberCacheStore.Save(options.ProductCode, cache);
        // Hours are rounded up with a minimum of one, and 24 or more are shown as days, rounded up
        // again. Example: 30.2 hours left gives 31 hours and then 2 days; 0.3 hours gives 1 hour.
        var remainingHours = Math.Max(1, (int)Math.Ceiling((absoluteGraceEnd - now).TotalHours));
        var notice = remainingHours >= 24
            ? $"当前处于离线授权宽限，剩余约 {(int)Math.Ceiling(remainingHours / 24.0)} 天。"
            : $"当前处于离线授权宽限，剩余约 {remainingHours} 小时。";
        return StateFromCache(cache, true, notice, "OFFLINE_GRACE");
    }

    /// <summary>
    /// The cleared token is saved, so later restores stay Free until an online exchange succeeds.
    /// </summary>
    private SeltetixMemberState LockPaidOffline(SeltetixMemberCache cache, string message, string code)
    {
        cache.ProductToken = "";
        cache.AccessState = "locked";
        SeltetixMemberCacheStore.Save(options.ProductCode, cache);
        return StateFromCache(cache, true, message, code);
    }

    private SeltetixMemberState StateFromCache(
        SeltetixMemberCache cache,
        bool isOffline,
        string message,
        string code = "",
        bool operationSucceeded = false)
    {
        // Paid requires a product token and an access state of exactly "active" or "grace";
        // "locked", "registered" or an empty state give Free. This method never yields Guest.
        var tier = !string.IsNullOrWhiteSpace(cache.ProductToken)
                   && (cache.AccessState is "active" or "grace")
            ? SeltetixMemberTier.Paid
            : SeltetixMemberTier.Free;
        return new SeltetixMemberState
        {
            OperationSucceeded = operationSucceeded,
            Tier = tier,
            IsOffline = isOffline,
            RequiresDeviceBinding = cache.RequiresDeviceBinding,
            Code = code,
            Account = cache.Account,
            Nickname = cache.Nickname,
            AvatarUrl = cache.AvatarUrl,
            MemberLevel = cache.MemberLevel,
            ExpireAt = cache.ExpireAt,
            ProductCode = cache.ProductCode,
            ProductName = cache.ProductName,
            AccessState = cache.AccessState,
            AuthNotice = cache.AuthNotice,
            Price = cache.Price,
            PriceType = cache.PriceType,
            PriceLabel = cache.PriceLabel,
            PurchaseUrl = cache.PurchaseUrl,
            PurchaseNote = cache.PurchaseNote,
            EnabledModules = cache.EnabledModules,
            Message = message
        };
    }

    /// <summary>
    /// A guest state carries only the product identity, message and code, with no profile or
    /// modules.
    /// </summary>
    private SeltetixMemberState Guest(string message, string code = "") => new()
    {
        Tier = SeltetixMemberTier.Guest,
        ProductCode = options.ProductCode,
        ProductName = options.ProductName,
        AccessState = "guest",
        Code = code,
        Message = message
    };

    private async Task<SeltetixApiEnvelope> PostJsonAsync(
        string path,
        object payload,
        CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            BuildUrl(path), payload, jsonOptions, cancellationToken);
        return await ReadEnvelopeAsync(response, cancellationToken);
    }

    private async Task<SeltetixApiEnvelope> ReadEnvelopeAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // The body is parsed whatever the HTTP status. The status only picks the message when the
        // body is not valid JSON, and a literal JSON null gives an unsuccessful envelope.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        try
        {
            return JsonSerializer.Deserialize<SeltetixApiEnvelope>(body, jsonOptions)
                   ?? new SeltetixApiEnvelope { Message = "会员服务器返回为空。" };
        }
        catch (JsonException)
        {
            return new SeltetixApiEnvelope
            {
                Success = false,
                Message = response.IsSuccessStatusCode
                    ? "会员服务器返回格式异常。"
                    : "会员服务器暂时不可用。"
            };
        }
    }

    private async Task RevokeBestEffortAsync(string token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(token)) return;
        try
        {
            await PostJsonAsync("/api/auth/logout.php", new { token }, cancellationToken);
        }
        catch
        {
            // 远端注销失败不能影响用户主动退出或导入新会员资料。
        }
    }

    /// <summary>
    /// Slashes are trimmed on both sides, so a base ending in "/" and a path starting with "/" join
    /// with exactly one slash.
    /// </summary>
    private string BuildUrl(string path)
        => options.BaseUrl.TrimEnd('/') + "/" + path.TrimStart('/');

    private string AbsoluteUrl(string value)
    {
        // Absolute URLs and blank values pass through unchanged; relative paths, root-relative ones
        // too (which Unix would read as absolute file paths), are joined to BaseUrl.
        if (string.IsNullOrWhiteSpace(value) || !value.StartsWith('/') && Uri.TryCreate(value, UriKind.Absolute, out _)) return value;
        return options.BaseUrl.TrimEnd('/') + "/" + value.TrimStart('/');
    }

    /// <summary>
    /// TaskCanceledException covers both the HttpClient timeout and a cancelled token, so a
    /// caller's cancellation during restore also leads to the offline path.
    /// </summary>
    private static bool IsConnectivityFailure(Exception ex)
        => ex is HttpRequestException or TaskCanceledException;

    public void Dispose()
    {
        if (ownsClient) httpClient.Dispose();
    }
}
