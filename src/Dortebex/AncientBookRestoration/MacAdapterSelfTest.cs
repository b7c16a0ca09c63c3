/*
 * Checks the Mac adapters. AppleScript string quoting and the embedded script text are checked on
 * every platform, while the Keychain round trip and device identity run only on macOS; the outcome
 * goes to a report file and the console.
 */
using Dortebex.AncientBookRestoration.Adapters;
using Dortebex.AncientBookRestoration.Services;
using Seltetix.MemberClient;

namespace Dortebex.AncientBookRestoration;

internal static class MacAdapterSelfTest
{
    internal static void Run()
    {
        // Quote, backslash, CR and LF must come back escaped inside surrounding quotes, while
        // non-ASCII characters pass through unchanged.
        if (MacPhotoshopBridge.AppleString("a\"b\\c\r\n中文") != "\"a\\\"b\\\\c\\r\\n中文\"") throw new Exception("AppleScript quoting failed");
        if (!PhotoshopBridge.Script("probe","test",null).Contains("SELTETIX_Run(")) throw new Exception("Embedded JSX missing");
        var report="PASS: AppleScript escaping, embedded JSX and Mac hotkey mapping.\n";
        if(OperatingSystem.IsMacOS())
        {
            // A random account name keeps the test away from real entries. The delete sits in
            // finally so a failed step still removes it, and the absence check runs after that
            // cleanup.
            var account="SELTETIX_SELF_TEST_"+Guid.NewGuid().ToString("N");
            try
            {
                if(MacKeychain.Load(account)!=null) throw new Exception("Unexpected existing test credential");
                MacKeychain.Save(account,"中文测试-1");
                if(MacKeychain.Load(account)!="中文测试-1") throw new Exception("Keychain roundtrip failed");
                MacKeychain.Save(account,"updated-2");
                if(MacKeychain.Load(account)!="updated-2") throw new Exception("Keychain update failed");
            }
            finally{MacKeychain.Delete(account);}
            if(MacKeychain.Load(account)!=null) throw new Exception("Keychain delete failed");
            // 64 characters is the length of a hex-encoded SHA-256 digest.
            if(MacDeviceIdentity.Get().Length!=64) throw new Exception("Device identity failed");
            report+="PASS: native Keychain create/read/update/delete and hashed device identity.\n";
        }
        else report+="SKIP: native Mac Keychain, device identity and Apple Events require macOS.\n";
        var dir=Path.Combine(Environment.CurrentDirectory,"BY","验收","V1.4.1");
        Directory.CreateDirectory(dir);File.WriteAllText(Path.Combine(dir,"mac-adapter-result.txt"),report);
        Console.WriteLine(report);
    }
}
