/*
 * Returns a pinyin reading for a single Han character from the ToolGood.Words library, or an empty
 * string when none is usable.
 */
namespace Dortebex.AncientBookRestoration.Services;

/// <summary>笔画只能表达部件组合，不能可靠推出拼音；拼音由识别端用成熟词库辅助生成，可继续人工修改。</summary>
public static class PinyinService
{
    public static string GetPinyin(string? hanzi)
    {
        if(!CharacterNaming.IsSingleHanCharacter(hanzi))return "";
        try
        {
            var raw = ToolGood.Words.Pinyin.WordsHelper.GetPinyin(hanzi!, false);
            // Output equal to the input means the library had no reading. Library exceptions also
            // yield an empty string.
            if (string.Equals(raw, hanzi, StringComparison.Ordinal)) return "";
            return CharacterNaming.ValidatePinyin(raw);
        }
        catch
        {
            return "";
        }
    }
}
