// Stand-in for ToolGood.Words.Pinyin, which no registry here serves: only the one member that
// PinyinService calls, handing the reading on to ICU4N's Han-Latin transliterator.
using System.Globalization;
using System.Text;
using ICU4N.Text;

namespace ToolGood.Words.Pinyin;

public static class WordsHelper
{
    private static readonly Transliterator HanLatin = Transliterator.GetInstance("Han-Latin");

    /// <summary>Reads Han text as pinyin ("中" → "zhōng"); without tone the marks go but ü stays. Text without a reading comes back unchanged.</summary>
    public static string GetPinyin(string text, bool tone)
    {
        string latin;
        lock (HanLatin) latin = HanLatin.Transliterate(text);
        if (tone) return latin;
        var builder = new StringBuilder(latin.Length);
        foreach (char c in latin.Normalize(NormalizationForm.FormD))
        {
            // U+0308 is the diaeresis of ü; every other combining mark is a tone.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark && c != '\u0308') continue;
            builder.Append(c);
        }
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
