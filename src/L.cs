/*
 * Holds the process-wide language switch and returns one of two string twins. F also fills format
 * placeholders into the chosen twin.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace Ixvavex
{
    // Lightweight i18n: every user-visible UI string has an English twin.
    // Init takes auto/ja/en; "auto" follows the UI culture. T(ja,en) picks the active one.
    internal static class L
    {
        /// <summary>
        /// Init sets this and every T or F call reads it. Text produced before Init uses the
        /// default of false, which selects the ja twin.
        /// </summary>
        public static bool En;

        public static void Init(string v)
        {
            // Null becomes auto. Trimming and lowering map "EN " to en, while any other value,
            // such as "english", follows the culture.
            v = (v ?? "auto").Trim().ToLowerInvariant();
            if (v == "en") En = true;
            else if (v == "ja") En = false;
            else En = !string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "ja", StringComparison.OrdinalIgnoreCase);
        }

        public static string T(string ja, string en) { return En ? en : ja; }

        public static string F(string ja, string en, params object[] a)
        {
            return string.Format(En ? en : ja, a);
        }
    }
}
