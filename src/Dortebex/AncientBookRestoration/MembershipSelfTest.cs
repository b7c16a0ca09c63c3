/*
 * Drives SeltetixMemberClient through its entitlement rules with a fake HTTP handler, so no
 * network is used. Most cases reseed the local cache with an active three-day offline window, set
 * the handler's reply, call RestoreAsync and check entitlement, modules or the cache. The order
 * matters, because some cases rely on state the previous one left behind. The cache entry is
 * deleted at the end, even on failure.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Seltetix.MemberClient;
namespace Dortebex.AncientBookRestoration;
internal static class MembershipSelfTest
{
    /// <summary>
    /// Answers every request with HTTP 200 and the JSON from Respond, counting calls. A Respond
    /// that throws raises that exception from the send, which the cases below use to simulate being
    /// offline.
    /// </summary>
    private sealed class Handler:HttpMessageHandler
    {
        internal int Calls;internal Func<HttpRequestMessage,string>Respond=_=>"";
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token)
        {Calls++;return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent(Respond(request),Encoding.UTF8,"application/json")});}
    }
    internal static void Run()
    {
        var code="SELTETIX_Q012_TEST_"+Guid.NewGuid().ToString("N");var h=new Handler();using var http=new HttpClient(h);using var client=new SeltetixMemberClient(new SeltetixMemberOptions{ProductCode=code},http);
        DateTimeOffset now=DateTimeOffset.UtcNow;
        void Seed()=>SeltetixMemberCacheStore.Save(code,new SeltetixMemberCache{ProductCode=code,RequiresDeviceBinding=false,PassportToken="test-passport",ProductToken="test-product",AccessState="active",EnabledModules=new(){"RemoveFloatingDots","CharacterCutout"},ServerTimeUtc=now.ToString("O"),OfflineValidUntilUtc=now.AddDays(3).ToString("O"),LastVerifiedLocalUtc=now.ToString("O"),LastSeenLocalUtc=now.ToString("O")});
        string VerifyReply(bool entitled,string[]modules)=>JsonSerializer.Serialize(new{success=true,code="OK",message="成功",data=new{token="test-rotated",is_entitled=entitled,access_state=entitled?"active":"locked",enabled_modules=modules,offline_allowed=false,server_time=now.ToString("O"),offline_valid_until=now.AddDays(3).ToString("O")}});
        try {
            Seed();
            h.Respond=_=>"{\"success\":false,\"code\":\"LICENSE_EXPIRED\",\"message\":\"expired\"}";
            var denied=client.RestoreAsync().GetAwaiter().GetResult();
            // A business refusal must deny access after exactly one request and blank the cached
            // product token. The next case relies on this cleared cache to show that going offline
            // afterwards grants nothing.
            if(denied.IsEntitled||h.Calls!=1||SeltetixMemberCacheStore.Load(code)!.ProductToken!="")throw new Exception("业务拒绝未锁定");
            h.Respond=_=>throw new HttpRequestException("offline");
            if(client.RestoreAsync().GetAwaiter().GetResult().IsEntitled)throw new Exception("拒绝后离线放行");
            Seed();
            h.Respond=r=>VerifyReply(true,new[]{"CharacterCutout"});
            var cut=client.RestoreAsync().GetAwaiter().GetResult();
            if(cut.CanUseModule("RemoveFloatingDots")||!cut.CanUseModule("CharacterCutout"))throw new Exception("模块撤回无效");
            Seed();
            h.Respond=r=>VerifyReply(false,Array.Empty<string>());
            if(client.RestoreAsync().GetAwaiter().GetResult().IsEntitled)throw new Exception("is_entitled=false 放行");
            Seed();
            h.Respond=_=>throw new HttpRequestException("offline");
            if(!client.RestoreAsync().GetAwaiter().GetResult().IsOffline)throw new Exception("离线宽限不可用");
            // Moving the last-seen time one hour past the current clock makes it look as if the
            // clock was turned back, and the offline grace must then be refused.
            var cache=SeltetixMemberCacheStore.Load(code)!;cache.LastSeenLocalUtc=now.AddHours(1).ToString("O");SeltetixMemberCacheStore.Save(code,cache);
            if(client.RestoreAsync().GetAwaiter().GetResult().IsEntitled)throw new Exception("时间回拨未拦截");
            Seed();client.LogoutAsync().GetAwaiter().GetResult();
            if(SeltetixMemberCacheStore.Load(code)!=null)throw new Exception("注销未清缓存");
            File.WriteAllText("BY/验收/V1.4.1/member-result.txt","PASS: authoritative denial, no offline after denial, module revocation, is_entitled false, offline grace, clock rollback, logout clears cache; mock HTTP only");
            Console.WriteLine("MEMBER_SELF_TEST_OK");
        } finally {SeltetixMemberCacheStore.Delete(code);}
    }
}
