/*
 * Scans a folder tree for PNG glyph images, works out each file's character and pinyin from its
 * file name, and filters the list by a text query. It also checks that a candidate PNG has both
 * drawn and fully transparent pixels. `Scan` relies on `CharacterNaming.CharacterFromName` to read
 * the character from a name. The other `CharacterNaming` methods check a character and pinyin
 * typed by the user, accepting only one Han character and lowercase a–z pinyin.
 */
using System.Globalization;
using System.Text;
using SkiaSharp;
namespace Dortebex.AncientBookRestoration.Services;
public sealed record LibraryCharacter(string Path, string RelativePath, string Character, string Pinyin)
{
    /// <summary>
    /// The character is empty when the file name had no readable Han character. In that case the
    /// label shows only the relative path. Example: character 字 with empty pinyin and path a/字.png
    /// gives "字 · a/字.png".
    /// </summary>
    public string Label => Character.Length == 0
        ? "待标注 · " + RelativePath
        : (Pinyin.Length == 0 ? Character + " · " + RelativePath : Character + " · " + Pinyin + " · " + RelativePath);
    public override string ToString() => Label;
}
public static class CharacterLibrary
{
    public static void ValidateReplacement(string path)
    {
        // `SKBitmap.Decode` returns null for unreadable data, so that case becomes an
        // `InvalidDataException`.
        using var bitmap = SKBitmap.Decode(path) ?? throw new InvalidDataException("候选 PNG 无法读取。");
        bool visible = false, transparent = false;
        // The loop stops as soon as both kinds of pixel have been seen. A zero-sized bitmap sets
        // neither flag and falls through to the all-transparent message.
        for (int y = 0; y < bitmap.Height; y++) for (int x = 0; x < bitmap.Width; x++)
        {
            byte alpha = bitmap.GetPixel(x, y).Alpha;
            if (alpha > 0) visible = true;
            if (alpha == 0) transparent = true;
            if (visible && transparent) return;
        }
        // If `visible` is true, no pixel had alpha 0. Otherwise every pixel was fully transparent.
        throw new InvalidDataException(visible ? "候选 PNG 没有透明背景，请先准备透明字形。" : "候选 PNG 是全透明图片。");
    }
    public static List<LibraryCharacter> Scan(string directory, IProgress<int>? progress = null, CancellationToken cancellation = default)
    {
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("字库目录不存在。");
        var items = new List<LibraryCharacter>();
        // Skipping reparse points keeps recursion out of links and junctions. `IgnoreInaccessible`
        // skips locked folders instead of throwing.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var file in Directory.EnumerateFiles(directory, "*", options))
        {
            cancellation.ThrowIfCancellationRequested();
            // The extension check ignores case, so .PNG files are included too.
            if (!string.Equals(Path.GetExtension(file), ".png", StringComparison.OrdinalIgnoreCase) || IsMacMetadata(directory, file)) continue;
            string name = Path.GetFileNameWithoutExtension(file);
            int dash = name.IndexOf('-');
            // A dash after position 0 splits "字-pinyin"; CharacterFromName keeps the part before it
            // only when that is one Han character, and may yield an empty character.
            string character = CharacterNaming.CharacterFromName(name);
            // Pinyin is the text after the first dash. Example: "字-ying_2" gives body "ying_2".
            string body = dash > 0 ? name[(dash + 1)..] : "", pinyin = body;
            int index = pinyin.LastIndexOf('_');
            // A trailing underscore plus digits is removed, so "ying_2" becomes "ying". "ying_"
            // also becomes "ying", because `All` on an empty suffix is true.
            if (index > 0 && pinyin[(index + 1)..].All(c => c is >= '0' and <= '9')) pinyin = pinyin[..index];
            items.Add(new(file, Path.GetRelativePath(directory, file), character, pinyin));
            // Progress is reported only at multiples of 100, so a final count such as 250 is never
            // reported.
            if (items.Count % 100 == 0) progress?.Report(items.Count);
        }
        // Sorting by relative path, ignoring case, makes the order independent of how the file
        // system enumerates files.
        return items.OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
    }
    /// <summary>
    /// A file counts as metadata if its name starts with "._" or if any folder in its relative path
    /// is __MACOSX, ignoring case.
    /// </summary>
    static bool IsMacMetadata(string directory, string path) =>
        Path.GetFileName(path).StartsWith("._", StringComparison.Ordinal)
        || Path.GetRelativePath(directory, path).Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries).Any(part => string.Equals(part, "__MACOSX", StringComparison.OrdinalIgnoreCase));
    public static IEnumerable<LibraryCharacter> Search(IEnumerable<LibraryCharacter> source, string query)
    {
        query = query.Trim();
        // An empty or all-space query matches every item. Matching is a substring test, so "yi"
        // also matches "ying".
        return source.Where(x => query.Length == 0 || x.Character.Contains(query, StringComparison.OrdinalIgnoreCase)
            || x.Pinyin.Contains(query, StringComparison.OrdinalIgnoreCase));
    }
}
public static class CharacterNaming
{
    public static bool IsSingleHanCharacter(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        // Enumerating runes lets a character outside the BMP, stored as a surrogate pair, count as
        // one character.
        var runes = text.EnumerateRunes().GetEnumerator();
        if (!runes.MoveNext()) return false;
        int value = runes.Current.Value;
        if (runes.MoveNext()) return false;
        // The code point must fall in one of the listed CJK ideograph ranges.
        return (value >= 0x3400 && value <= 0x4DBF) || (value >= 0x4E00 && value <= 0x9FFF)
            || (value >= 0xF900 && value <= 0xFAFF) || (value >= 0x20000 && value <= 0x2A6DF)
            || (value >= 0x2A700 && value <= 0x2B73F) || (value >= 0x2B740 && value <= 0x2B81F)
            || (value >= 0x2B820 && value <= 0x2CEAF) || (value >= 0x2CEB0 && value <= 0x2EBEF)
            || (value >= 0x2EBF0 && value <= 0x2EE5F) || (value >= 0x2F800 && value <= 0x2FA1F)
            || (value >= 0x30000 && value <= 0x323AF);
    }
    public static string CharacterFromName(string name)
    {
        if (IsSingleHanCharacter(name))
            return name;
        int dash = name.IndexOf('-');
        if (dash > 0 && IsSingleHanCharacter(name[..dash]))
            return name[..dash];
        int underscore = name.LastIndexOf('_');
        // Example: "字_12" gives "字". "字_" and "ab_1" give "", and so does a name with no
        // underscore.
        if (underscore <= 0 || !IsSingleHanCharacter(name[..underscore]) || underscore == name.Length - 1)
            return "";
        string number = name[(underscore + 1)..];
        for (int i = 0; i < number.Length; i++)
        {
            if (number[i] is < '0' or > '9') return "";
        }
        return name[..underscore];
    }
    /// <summary>留空表示按字库编号原名导出；非空必须是单个汉字，避免生成无法识别的路径或多字标签。</summary>
    public static string ValidateName(string name)
    {
        // The name is trimmed first. A blank entry returns "" instead of throwing.
        name = name.Trim();
        if (name.Length == 0) return "";
        if (!IsSingleHanCharacter(name)) throw new ArgumentException("字名只能填写一个汉字；留空按编号导出。请去掉标点、多字或路径符号。");
        return name;
    }
    /// <summary>拼音只能是一个无声调的小写音节；留空则文件名只保留汉字。</summary>
    public static string ValidatePinyin(string pinyin)
    {
        // The ü forms are mapped to v before normalization. Without this, FormD would split ü into
        // u plus a mark, and the result would read u.
        pinyin = (pinyin ?? "").Trim().ToLowerInvariant()
            .Replace('ü', 'v').Replace('ǖ', 'v').Replace('ǘ', 'v')
            .Replace('ǚ', 'v').Replace('ǜ', 'v');
        // FormD splits tone marks into separate non-spacing marks, which the loop drops. Example:
        // "Yíng" becomes "ying".
        var normalized = pinyin.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (char c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark) continue;
            // Any other character, including digits, spaces and apostrophes, is rejected. Null or
            // blank input returns "".
            if (c is < 'a' or > 'z')
                throw new ArgumentException("拼音只能填写一个无声调的小写音节，例如 ying；留空则只用汉字命名。");
            builder.Append(c);
        }
        return builder.ToString();
    }
}
