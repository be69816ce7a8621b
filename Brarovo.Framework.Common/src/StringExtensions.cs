using System.Linq;

namespace Brarovo.Framework.Common
{
    /// <summary>
    /// Общие методы работы со строками и коллекциями.
    /// </summary>
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrWhiteSpace(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Обрезает пробелы; null остаётся null.
        /// </summary>
        public static string TrimSafe(this string value)
        {
            return value?.Trim();
        }

        /// <summary>
        /// Обрезает строку до maxLength символов, заменяя конец многоточием; null остаётся null.
        /// </summary>
        public static string TrimWithEllipsis(this string value, int maxLength)
        {
            const string ellipsis = "...";
            if (value == null || value.Length <= maxLength)
                return value;
            return value.Substring(0, maxLength - ellipsis.Length) + ellipsis;
        }

        /// <summary>
        /// Входит ли значение в перечисленные.
        /// </summary>
        public static bool In<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }
    }
}
