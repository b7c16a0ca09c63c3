/*
 * Stores, reads and removes one UTF-8 string per product as a macOS generic password, keyed by a
 * fixed service name and the product code upper-cased as the account. Each public method first
 * looks the item up with SecKeychainFindGenericPassword. It then copies, replaces or deletes the
 * item, and in a finally block frees the returned data buffer and releases the item reference. A
 * missing item is a normal outcome: Load returns null, Save adds the item and Delete does nothing.
 * Any other nonzero status becomes an InvalidOperationException through Check.
 */
using System.Runtime.InteropServices;

namespace Seltetix.MemberClient;

// 新建钥匙串条目的 ACL 会把创建它的应用加入白名单，登录无需再次授权。
internal static class MacKeychain
{
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private static readonly byte[] Service = System.Text.Encoding.UTF8.GetBytes("com.dortebex.ancientbook.membership");
    /// <summary>
    /// Status the lookup returns when no item matches; every method branches on it before calling
    /// Check, so a missing item is never thrown.
    /// </summary>
    private const int NotFound = -25300;

    [DllImport(Security)]
    private static extern int SecKeychainFindGenericPassword(
        nint keychain, uint serviceLength, byte[] service, uint accountLength, byte[] account,
        out uint length, out nint data, out nint item);

    [DllImport(Security)]
    private static extern int SecKeychainAddGenericPassword(
        nint keychain, uint serviceLength, byte[] service, uint accountLength, byte[] account,
        uint length, byte[] data, out nint item);

    [DllImport(Security)]
    private static extern int SecKeychainItemModifyAttributesAndData(
        nint item, nint attributes, uint length, byte[] data);

    [DllImport(Security)]
    private static extern int SecKeychainItemDelete(nint item);

    [DllImport(Security)]
    private static extern int SecKeychainItemFreeContent(nint attributes, nint data);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint item);

    /// <summary>
    /// The invariant upper-casing makes product codes that differ only in case, such as "reader"
    /// and "READER", share one keychain item.
    /// </summary>
    private static byte[] Account(string product) => System.Text.Encoding.UTF8.GetBytes(product.ToUpperInvariant());

    internal static string? Load(string product)
    {
        var account = Account(product);
        var status = SecKeychainFindGenericPassword(
            nint.Zero, (uint)Service.Length, Service, (uint)account.Length, account,
            out var length, out var data, out var item);
        if (status == NotFound) return null;
        Check(status);
        try
        {
            // checked makes a length above int.MaxValue throw OverflowException instead of
            // wrapping to a negative array size.
            var values = new byte[checked((int)length)];
            Marshal.Copy(data, values, 0, values.Length);
            return System.Text.Encoding.UTF8.GetString(values);
        }
        finally
        {
            // The password buffer was allocated by the Security framework, so it is handed back
            // through SecKeychainItemFreeContent rather than freed by .NET.
            _ = SecKeychainItemFreeContent(nint.Zero, data);
            if (item != nint.Zero) CFRelease(item);
        }
    }

    internal static void Save(string product, string value)
    {
        var account = Account(product);
        var password = System.Text.Encoding.UTF8.GetBytes(value);
        var find = SecKeychainFindGenericPassword(
            nint.Zero, (uint)Service.Length, Service, (uint)account.Length, account,
            out _, out var data, out var item);
        try
        {
            // On a miss, the add call overwrites the item variable with the new reference, so the
            // finally block releases whichever reference exists.
            if (find == NotFound)
            {
                Check(SecKeychainAddGenericPassword(
                    nint.Zero, (uint)Service.Length, Service, (uint)account.Length, account,
                    (uint)password.Length, password, out item));
                return;
            }
            Check(find);
            // Passing zero for the attribute list leaves the item's attributes as they are and
            // replaces only the password data.
            Check(SecKeychainItemModifyAttributesAndData(item, nint.Zero, (uint)password.Length, password));
        }
        finally
        {
            // The UTF-8 copy of the secret is zeroed on every exit path, including when Check
            // throws.
            Array.Clear(password);
            if (data != nint.Zero) _ = SecKeychainItemFreeContent(nint.Zero, data);
            if (item != nint.Zero) CFRelease(item);
        }
    }

    internal static void Delete(string product)
    {
        var account = Account(product);
        var status = SecKeychainFindGenericPassword(
            nint.Zero, (uint)Service.Length, Service, (uint)account.Length, account,
            out _, out var data, out var item);
        // An absent item counts as already deleted, so Delete can be called again without error.
        if (status == NotFound) return;
        try
        {
            Check(status);
            Check(SecKeychainItemDelete(item));
        }
        finally
        {
            if (data != nint.Zero) _ = SecKeychainItemFreeContent(nint.Zero, data);
            if (item != nint.Zero) CFRelease(item);
        }
    }

    private static void Check(int status)
    {
        if (status != 0)
            throw new InvalidOperationException($"Mac 钥匙串访问失败（{status}），请解锁登录钥匙串并允许本程序访问。");
    }
}
