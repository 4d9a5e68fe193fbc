namespace taltaTro.Hurricane.Extensions
{
    using System;
    using System.Security;

    /// <summary>
    /// Extension methods for strings.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Returns the first characters of the text, or the whole text when it is shorter.
        /// </summary>
        /// <param name="value">The text.</param>
        /// <param name="length">The number of characters.</param>
        /// <returns>The left part of the text.</returns>
        public static string Left(this string value, int length)
        {
            return value.Length <= length ? value : value.Substring(0, length);
        }

        /// <summary>
        /// Extracts the text after the first start marker found from the index, up to the next end
        /// marker. An empty start marker means from the index, an empty end marker means to the end.
        /// </summary>
        /// <param name="value">The text.</param>
        /// <param name="start">The start marker.</param>
        /// <param name="end">The end marker.</param>
        /// <param name="index">The index where the search begins.</param>
        /// <returns>The text between the markers, or <see cref="string.Empty" /> when a marker is not found.</returns>
        public static string Extract(this string value, string start, string end, int index)
        {
            var startIndex = value.IndexOf(start, index, StringComparison.Ordinal);
            if (startIndex < 0)
            {
                return string.Empty;
            }

            startIndex += start.Length;
            if (string.IsNullOrEmpty(end))
            {
                return value.Substring(startIndex);
            }

            var endIndex = value.IndexOf(end, startIndex, StringComparison.Ordinal);
            return endIndex < 0 ? string.Empty : value.Substring(startIndex, endIndex - startIndex);
        }

        /// <summary>
        /// Extracts the text after the first start marker up to the next end marker.
        /// </summary>
        /// <param name="value">The text.</param>
        /// <param name="start">The start marker.</param>
        /// <param name="end">The end marker.</param>
        /// <returns>The text between the markers, or <see cref="string.Empty" /> when a marker is not found.</returns>
        public static string Extract(this string value, string start, string end)
        {
            return value.Extract(start, end, 0);
        }

        /// <summary>
        /// Extracts the text after the last marker.
        /// </summary>
        /// <param name="value">The text.</param>
        /// <param name="marker">The marker.</param>
        /// <returns>The text after the last marker, or <see cref="string.Empty" /> when there is none.</returns>
        public static string ExtractFromRight(this string value, string marker)
        {
            var index = value.LastIndexOf(marker, StringComparison.Ordinal);
            return index < 0 ? string.Empty : value.Substring(index + marker.Length);
        }

        /// <summary>
        /// Copies the text into a <see cref="SecureString" />.
        /// </summary>
        /// <param name="value">The text.</param>
        /// <returns>A secure string holding the characters.</returns>
        public static SecureString ToSecureString(this string value)
        {
            var secureString = new SecureString();
            foreach (var character in value)
            {
                secureString.AppendChar(character);
            }

            return secureString;
        }
    }
}
