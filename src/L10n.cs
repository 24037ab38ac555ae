/*
 * Picks between a Chinese and an English UI string by the current UI culture, and can also format
 * the chosen string.
 */
using System;
using System.Globalization;

namespace EltaVik
{
    /// <summary>介面文字：目前 UI 語系是中文（zh-*）用中文，其餘用英文。</summary>
    public static class L10n
    {
        public static string T(string zh, string en)
        {
            // Any culture name beginning with "zh" selects the Chinese text, such as zh-TW, zh-CN
            // or zh-Hant; every other culture gets English.
            return CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? zh : en;
        }

        public static string F(string zh, string en, params object[] args)
        {
            return string.Format(T(zh, en), args);
        }
    }
}
