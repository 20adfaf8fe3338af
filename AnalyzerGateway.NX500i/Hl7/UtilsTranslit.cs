/*
 * Transliterates Cyrillic text into Latin letters one character at a time. Each character is
 * lowercased and looked up in the Cyrillic alphabet string, and the Latin array entry at the same
 * index replaces it. If the original character was uppercase, only the first Latin letter is
 * capitalized. Characters that are not found are copied unchanged.
 */
using System.Text;

namespace AnalyzerGateway.NX500i.Hl7
{
    /// <summary>
    /// Транслитерация кириллицы латиницей для ASCII-кадров анализатора (Шарик -> Sharik).
    /// Прочие символы остаются как есть.
    /// </summary>
    public static class UtilsTranslit
    {
        private const string Cyrillic = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";
        /// <summary>
        /// Aligned index for index with Cyrillic (33 entries each); ё maps to "e", and ъ and ь map
        /// to nothing.
        /// </summary>
        private static readonly string[] Latin =
        {
            "a", "b", "v", "g", "d", "e", "e", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p",
            "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "", "y", "", "e", "yu", "ya"
        };

        public static string Translit(string text)
        {
            var sb = new StringBuilder();
            // Null input gives an empty string.
            foreach (var c in text ?? string.Empty)
            {
                var index = Cyrillic.IndexOf(char.ToLowerInvariant(c));
                if (index < 0)
                    sb.Append(c);
                else if (char.IsUpper(c) && Latin[index].Length > 0)
                    sb.Append(char.ToUpperInvariant(Latin[index][0])).Append(Latin[index].Substring(1));
                else
                    sb.Append(Latin[index]);
            }
            return sb.ToString();
        }
    }
}
