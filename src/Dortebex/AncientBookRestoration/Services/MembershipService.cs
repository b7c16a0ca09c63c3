/*
 * Lets the UI sign in, register, restore, refresh, change the avatar and sign out through one
 * shared member client, and checks feature modules against the resulting entitlement. Every
 * account call goes through Execute, which allows one call at a time, stores the returned state in
 * State and raises Changed even when the call fails. RequireAsync first restores the session, maps
 * a module to a permission and raises AuthorizationDenied when access is missing. LoadAvatarAsync
 * fetches an avatar image on its own, without touching State.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Seltetix.MemberClient;

namespace Dortebex.AncientBookRestoration.Services;

internal static class MembershipService
{
    /// <summary>
    /// The gate has one slot, so account calls run one at a time and later callers wait. Busy reads
    /// its count, so it is true while a call runs.
    /// </summary>
    private static readonly SemaphoreSlim gate = new(1, 1);
    private static readonly SeltetixMemberClient client = new(new SeltetixMemberOptions{ProductCode="SELTETIX_ANCIENT_BOOK_RESTORATION",ProductName="古籍复原辅助系统",AppVersion="1.4.6"});
    public static event Action? Changed;
    public static event Action<string,bool>? AuthorizationDenied;
    public static SeltetixMemberState State { get; private set; } = new();
    public static string AuthorizationMessage { get; private set; } = "请先登录轻稳堂会员。";
    public static bool Busy => gate.CurrentCount == 0;
    /// <summary>
    /// Errors never reach the caller. An unsupported platform, an exception whose message starts
    /// with "Mac ", or any other exception each replace State with a fresh state that holds only a
    /// message. Changed fires after the gate is released, so handlers may start another call.
    /// </summary>
    private static async Task Execute(Func<Task<SeltetixMemberState>> action)
    {
        await gate.WaitAsync();try
        {
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS()) { State = new() { Message = "会员登录支持 Windows 和 macOS。" }; return; }
            State = await Task.Run(action);
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith("Mac ", StringComparison.Ordinal))
        { State = new() { Message = ex.Message }; }
        catch (Exception) { State = new() { Message = "会员服务暂时无法连接，请检查网络后重试。" }; }
        finally { gate.Release();Changed?.Invoke(); }
    }
    public static Task RestoreAsync() => Execute(() => client.RestoreAsync());public static Task LoginAsync(string account,string password) => Execute(() => client.LoginAsync(account,password));
    public static Task RegisterAsync(string account,string password,string nickname,string contact) => Execute(() => client.RegisterAsync(account,password,nickname,contact));public static Task RefreshAsync() => Execute(() => client.RefreshEntitlementAsync());
    /// <summary>
    /// Logout discards the client's result and installs an empty state that carries a signed-out
    /// message.
    /// </summary>
    public static Task UpdateAvatarAsync(string path) => Execute(() => client.UpdateAvatarAsync(path));public static Task LogoutAsync() => Execute(async () => {await client.LogoutAsync();return new SeltetixMemberState{Message="已退出登录"};});
    /// <summary>
    /// A full restore runs before every check, waiting if another call holds the gate. For example,
    /// "HoleFill" maps to "RemoveFloatingDots", and an unlisted module name is used as its own
    /// permission.
    /// </summary>
    public static async Task<bool> RequireAsync(string module)
    {
        await RestoreAsync();
        var permission=module switch{"DotClean" or "HoleFill"=>"RemoveFloatingDots","Extraction"=>"CharacterCutout","Replacement"=>"PhotoshopReplaceCharacter",_=>module};
        if(State is {IsEntitled:true}&&State.CanUseModule(permission))return true;
        AuthorizationMessage=State.IsLoggedIn?"当前账号尚未开通此功能，请在右上角会员入口查看或刷新权益。":"请先点击右上角会员入口登录。";
        // The flag is true when nobody is logged in, so listeners can tell a login prompt from a
        // missing entitlement.
        AuthorizationDenied?.Invoke(module,!State.IsLoggedIn);
        return false;
    }
    public static async Task<Bitmap?> LoadAvatarAsync(string url)
    {
        // Only absolute https URLs on one fixed host are fetched; anything else returns null
        // without a request.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host == "member.dortebex.com")
        {
            try
            {
                using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }){Timeout=TimeSpan.FromSeconds(8)};
                using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                // A missing Content-Length passes this check, so the loop below applies the same 4
                // MiB cap to the bytes actually received.
                if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 4L * 1024 * 1024) return null;
                using var stream = await response.Content.ReadAsStreamAsync();
                using var buffer = new MemoryStream();
                var chunk = new byte[8192];
                int read;
                while ((read = await stream.ReadAsync(chunk)) > 0)
                {
                    if (buffer.Length + read > 4L * 1024 * 1024) return null;
                    buffer.Write(chunk, 0, read);
                }
                buffer.Position = 0;
                // The bitmap is decoded to a width of 96 pixels. Decode or network failures fall
                // into the empty catch and yield null.
                return Bitmap.DecodeToWidth(buffer, 96, BitmapInterpolationMode.HighQuality);
            }
            catch(Exception) {}
        }
        return null;
    }
}
