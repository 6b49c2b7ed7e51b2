using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace TelvoLia.SDK.DTO.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Returns a new string in which all occurrences of a specified string in the current instance are replaced with another specified string.
        /// </summary>
        /// <param name="str">A string containing a string to be replaced.</param>
        /// <param name="valueToReplace">The string to be replaced.</param>
        /// <returns>A string that is equivalent to the current string except that all instances of valueToReplace are replaced with string.Empty.</returns>
        public static string Remove(this string str, string valueToReplace) => str is null ? null : string.IsNullOrEmpty(valueToReplace) ? str : str.Replace(valueToReplace, string.Empty);

        /// <summary>
        /// Converts the string representation of a number to its 64-bit signed integer equivalent.
        /// </summary>
        /// <param name="str">string representation of a number.</param>
        /// <returns></returns>
        public static long ToLong(this string str) => long.Parse(str);

        /// <summary>
        /// Throws ArgumentNullException if value is null
        /// Throws ArgumentException if value is empty
        /// </summary>
        /// <param name="str">instance itself</param>
        /// <param name="name">ParamName</param>
        public static void ThrowIfNullOrEmpty(this string str, string name)
        {
            // Null and empty raise different exception types, so callers can tell them apart.
            if (str is null)
            {
                throw new ArgumentNullException(name);
            }
            if (str == string.Empty)
            {
                throw new ArgumentException(name);
            }
        }

        extension(string str)
        {
            public string WithoutDiacritics
            {
                get
                {
                    if (str is null)
                    {
                        throw new ArgumentNullException(nameof(str));
                    }
                    // FormD splits accented letters into base letter plus combining mark, so
                    // dropping NonSpacingMark chars keeps the base: "é" becomes "e".
                    string normalized = str.Normalize(NormalizationForm.FormD);
                    var sb = new StringBuilder();
                    foreach (char c in normalized)
                    {
                        var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                        if (category != System.Globalization.UnicodeCategory.NonSpacingMark)
                        {
                            sb.Append(c);
                        }
                    }
                    // Recomposes what is left, so characters with no mark come back in their
                    // composed form.
                    return sb.ToString().Normalize(NormalizationForm.FormC);
                }
            }
        }


        /// <summary>
        /// Returns a specified number of contiguous characters from the end of this string.
        /// </summary>
        /// <param name="str">string</param>
        /// <param name="count">The number of characters from the end of the string.</param>
        /// <returns></returns>
        public static string Left(this string str, int count) => str.Substring(Math.Max(str.Length - count, 0), Math.Min(count, str.Length));

        /// <summary>
        /// Returns a specified number of contiguous characters from the start of this string.
        /// </summary>
        /// <param name="str">string</param>
        /// <param name="count">The number of characters from the start of the string.</param>
        /// <returns></returns>
        public static string Right(this string str, int count) => str.Substring(0, Math.Min(str.Length, count));

        /// <summary>
        /// Compress string using Deflate algorithm
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Compress(this string str)
        {
            // Null and empty pass through unchanged, so Decompress returns them as they are.
            if (string.IsNullOrEmpty(str))
                return str;

            using (var source = new MemoryStream(Encoding.UTF8.GetBytes(str)))
            using (var destination = new MemoryStream())
            {
                // leaveOpen is true and the inner using must close before ToArray, because the
                // deflate stream writes its last block only on dispose.
                using (var zipper = new DeflateStream(destination, CompressionLevel.Fastest, true))
                {
                    source.CopyTo(zipper);
                }
                // Base64 keeps the result storable as text; Decompress must undo this step first.
                return Convert.ToBase64String(destination.ToArray());
            }
        }

        /// <summary>
        /// Decompress string using Deflate algorithm
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Decompress(this string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;

            // Input that is not valid Base64 throws FormatException here.
            using (var source = new MemoryStream(Convert.FromBase64String(str)))
            using (var zipper = new DeflateStream(source, CompressionMode.Decompress))
            using (var destination = new MemoryStream())
            {
                zipper.CopyTo(destination);
                // Decoding as UTF-8 matches the encoding used by Compress.
                return Encoding.UTF8.GetString(destination.ToArray());
            }
        }

        /// <summary>
        /// Indicates whether the specified string is null or an empty string.
        /// </summary>
        /// <param name="str">string</param>
        /// <returns>Returns indicating if the string is empty.</returns>
        public static bool IsNullOrEmpty(this string str) => string.IsNullOrEmpty(str);


        /// <summary>
        /// check if the file name exists, if it doesn't the file name is returned, otherwise the extension is checked and if exists
        /// the  extension is removed, then a loop that append " (#)" in the file name until the path doesn't exists.
        /// </summary>
        /// <param name="str"></param>
        /// <param name="pattern">default value = " ({0})"</param>
        /// <returns></returns>
        public static string NextAvailableFileName(this string str, string pattern = " ({0})")
        {
            if (!File.Exists(str))
            {
                return str;
            }
            if (Path.HasExtension(str))
            {
                // The pattern is inserted before the last extension: "Image.jpg" becomes "Image
                // ({0}).jpg".
                return GetNextFileName(str.Insert(str.LastIndexOf(Path.GetExtension(str)), pattern));
            }
            return GetNextFileName(str + pattern);
        }

        /// <summary>
        /// Try see if the pattern with argumentIndex =1 don't exist, if not return it and finish, 
        /// Otherwise start exponential search and finally binary search to localize the next file name.
        /// </summary>
        /// <param name="pattern"> default value is " ({0})"</param>
        /// <returns>
        /// (filename + first available argumentIndex), for example:
        /// Image (1).jpg, Image (1) (2).jpg, Image (1) (3).jpg, etc
        /// </returns>
        private static string GetNextFileName(string pattern)
        {
            // try with argument index = 1 to see if exists
            string tmp = string.Format(pattern, 1);
            // If the pattern has no "{0}", formatting leaves it unchanged, which is how a missing
            // placeholder is found.
            if (tmp == pattern)
            {
                throw new ArgumentException("The pattern must include an index place-holder", nameof(pattern));
            }

            // if not exist, return it
            if (!File.Exists(tmp))
            {
                return tmp;
            }

            // Invariant: index min exists and index max is the upper bound being probed; the
            // search grows max by doubling.
            int min = 1, max = 2;

            // Exponential search
            while (File.Exists(string.Format(pattern, max)))
            {
                // After this loop, min exists and max does not, e.g. 1, 2 and 4 exist, 8 does not,
                // so min is 4 and max is 8.
                min = max;
                max *= 2;
            }

            // Binary search
            while (max != min + 1)
            {
                // Halving keeps min existing and max missing until they are adjacent. This assumes
                // the taken indexes have no gaps, so a free gap lower down may be skipped.
                int pivot = (max + min) / 2;
                if (File.Exists(string.Format(pattern, pivot)))
                {
                    min = pivot;
                }
                else
                {
                    max = pivot;
                }
            }

            // max is the first missing index above min.
            return string.Format(pattern, max);
        }

        public static void StartProcessUsingShellExecute(this string str)
            => Process.Start(new ProcessStartInfo(str) { UseShellExecute = true });

        /// <summary>
        /// True only for an absolute URL on the server's own scheme, host and port; an address that
        /// merely contains the server's text is on another host.
        /// </summary>
        public static bool IsOnServer(this string url, string serverUrl)
            => Uri.TryCreate(url, UriKind.Absolute, out var target)
               && Uri.TryCreate(serverUrl, UriKind.Absolute, out var server)
               && Uri.Compare(target, server, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;


        extension(string str)
        {
            /// <summary>
            /// Remove tags HTML from string
            /// </summary>
            public string WithoutHtmlTags => _htmlTagsReplaceRegex.Replace(str, string.Empty);
        }

        public static string Join(this IEnumerable<string> source, string separator) => string.Join(separator, source);

        public static void ThrowIfNull(this object source, string name)
        {
            if (source is null)
            {
                throw new ArgumentNullException(name);
            }
        }

        // Defined once for performance
        static readonly Regex _htmlTagsReplaceRegex = new("<[^>]*>");
    }
}
