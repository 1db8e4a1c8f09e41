/*
 * Formats counts and byte sizes for display with the fixed fr-FR culture, and replaces each
 * character that SessionManager.IsDeceptiveChar flags with U+FFFD.
 */
using System.Globalization;
using System.Text;

namespace NormeFen
{
    /// <summary>Mise en forme des nombres pour l'affichage (culture fr-FR fixe).</summary>
    public static class Fmt
    {
        static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
        public static string Count(long n) { return n.ToString("N0", Fr); }
        public static string Plain(string s)
        {
            // A null input becomes an empty string, and an empty input is returned as is.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s) sb.Append(SessionManager.IsDeceptiveChar(ch) ? '\uFFFD' : ch);
            return sb.ToString();
        }
        public static string Bytes(long b)
        {
            if (b < 1024) return b.ToString(Fr) + " o";
            string[] u = { "Ko", "Mo", "Go", "To" };
            double v = b;
            int i = -1;
            // The loop divides by 1024 up to four times, so 1536 gives 1,5 Ko and anything beyond
            // the To range stays in To with a large value.
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return v.ToString(v < 10 ? "0.#" : "0", Fr) + " " + u[i];
        }
    }
}
