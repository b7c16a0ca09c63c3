/*
 * Persists the member cache per product code and protects it at rest. On macOS the JSON goes into
 * the Keychain under the product code. Elsewhere it is DPAPI-encrypted, base64-encoded and written
 * to a file named by a hash of the code. Load returns null for a missing or unreadable entry
 * rather than throwing, so callers treat damage like no cache. SeltetixDpapi wraps the native
 * protect and unprotect calls and frees their buffers.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Seltetix.MemberClient;
internal static class SeltetixMemberCacheStore
{
    static readonly JsonSerializerOptions JsonOptions=new(){WriteIndented=false};
    public static SeltetixMemberCache? Load(string productCode)
    {
        if(OperatingSystem.IsMacOS()){
            var text=MacKeychain.Load(productCode);if(text==null)return null;
            try{return JsonSerializer.Deserialize<SeltetixMemberCache>(text,JsonOptions);}catch(JsonException){return null;}
        }
        var path=GetPath(productCode);if(!File.Exists(path))return null;
        // Any failure here, including bad base64, a failed decrypt or bad JSON, yields null.
        try{return JsonSerializer.Deserialize<SeltetixMemberCache>(SeltetixDpapi.UnprotectString(File.ReadAllText(path,Encoding.UTF8)),JsonOptions);}catch{return null;}
    }
    public static void Save(string productCode,SeltetixMemberCache cache)
    {
        if(OperatingSystem.IsMacOS()){MacKeychain.Save(productCode,JsonSerializer.Serialize(cache,JsonOptions));return;}
        var path=GetPath(productCode);Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var cipher=SeltetixDpapi.ProtectString(JsonSerializer.Serialize(cache,JsonOptions));
        // Writing to a .tmp file and then moving it over the target means a failed write leaves
        // the previous cache file in place rather than a half-written one.
        var tmp=path+".tmp";File.WriteAllText(tmp,cipher,new UTF8Encoding(false));File.Move(tmp,path,true);
    }
    public static void Delete(string productCode)
    {
        if(OperatingSystem.IsMacOS()){MacKeychain.Delete(productCode);return;}
        var path=GetPath(productCode);if(File.Exists(path))File.Delete(path);
    }
    /// <summary>
    /// The code is upper-cased before hashing, so "abc" and "ABC" share one file, while the
    /// Keychain path uses the code as given. Hex SHA-256 yields a 64-character file name with no
    /// path characters.
    /// </summary>
    private static string GetPath(string productCode){var h=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(productCode.ToUpperInvariant()))).ToLowerInvariant();return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Dortebex","MemberClient",h+".dat");}
}
internal static class SeltetixDpapi
{
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    internal struct DATA_BLOB{public int cbData;public IntPtr pbData;public byte[] ToArray(){var r=new byte[cbData];if(cbData>0)Marshal.Copy(pbData,r,0,cbData);return r;}public void Free(){if(pbData!=IntPtr.Zero){LocalFree(pbData);pbData=IntPtr.Zero;cbData=0;}}}
    /// <summary>
    /// Holds the input copied into memory from AllocHGlobal, which Dispose releases with
    /// FreeHGlobal, not LocalFree.
    /// </summary>
    private sealed class DataBlob:IDisposable{public DATA_BLOB Blob;public DataBlob(byte[]bytes){Blob.cbData=bytes.Length;Blob.pbData=Marshal.AllocHGlobal(bytes.Length);Marshal.Copy(bytes,0,Blob.pbData,bytes.Length);}public void Dispose(){if(Blob.pbData!=IntPtr.Zero){Marshal.FreeHGlobal(Blob.pbData);Blob.pbData=IntPtr.Zero;Blob.cbData=0;}}}
    [DllImport("crypt32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool CryptProtectData(ref DATA_BLOB pDataIn,string? szDataDescr,IntPtr pOptionalEntropy,IntPtr pvReserved,IntPtr pPromptStruct,int dwFlags,ref DATA_BLOB pDataOut);
    [DllImport("crypt32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn,IntPtr ppszDataDescr,IntPtr pOptionalEntropy,IntPtr pvReserved,IntPtr pPromptStruct,int dwFlags,ref DATA_BLOB pDataOut);
    [DllImport("kernel32.dll")]static extern IntPtr LocalFree(IntPtr hMem);
    public static string ProtectString(string text)=>Convert.ToBase64String(CryptProtect(Encoding.UTF8.GetBytes(text)));
    public static string UnprotectString(string protectedText)=>Encoding.UTF8.GetString(CryptUnprotect(Convert.FromBase64String(protectedText)));
    /// <summary>
    /// No description, entropy or flags are passed, so the data is bound to the current user's
    /// DPAPI keys. The output buffer is freed in finally, after ToArray has copied it into managed
    /// memory.
    /// </summary>
    static byte[] CryptProtect(byte[] input){using var i=new DataBlob(input);var o=new DATA_BLOB();try{if(!CryptProtectData(ref i.Blob,null,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,0,ref o))throw new InvalidOperationException("DPAPI 加密失败。");return o.ToArray();}finally{o.Free();}}
    static byte[] CryptUnprotect(byte[] input){using var i=new DataBlob(input);var o=new DATA_BLOB();try{if(!CryptUnprotectData(ref i.Blob,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,0,ref o))throw new InvalidOperationException("DPAPI 解密失败。");return o.ToArray();}finally{o.Free();}}
}
