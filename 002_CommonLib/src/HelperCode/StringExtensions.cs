/*
 * Extension methods on strings, string builders and sequences, used for search, display
 * formatting, table output, bounded buffering of text read from a stream, and escaping checks.
 * ContainsIgnoringCase goes through the comparison-aware Contains overload here.
 * GetCompatibleNumberFormat and AppendTable both switch on StatsFormat, so Comma output pairs
 * invariant numbers with comma delimiters. None of the methods keeps any state between calls.
 */
using NGettext.Wpf;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;

namespace CommonLib.HelperCode
{
    public static class StringExtensions
    {
        /// <summary>
        /// Returns true when every space-separated word of term appears as a substring of at least
        /// one query item, ignoring case through ToUpper. For example, "red car" matches ("Red
        /// bus", "Carpet"). A null or empty query list returns false. An empty term, or repeated
        /// spaces, produce empty words, and an empty word matches any non-null item.
        /// </summary>
        public static bool Search(this string term, params string[] queryItems)
        {
            if (queryItems == null)
            {
                return false;
            }
            else
            {
                // Null items are dropped before upper-casing, so they neither match nor throw.
                queryItems = queryItems.Where(q => q != null).Select(q => q.ToUpper()).ToArray();
            }

            List<string> searchItems = term.ToUpper().Split(' ').ToList();

            foreach (string query in queryItems)
            {
                // The loop runs over a copy because matched words are removed from searchItems
                // inside it. Once a word has matched, it is not checked again.
                foreach (string item in searchItems.ToList())
                {
                    if (query.Contains(item))
                    {
                        searchItems.Remove(item);

                        if (!searchItems.Any())
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary> The text in the user's language (formatted with args when given). </summary>
        public static string Translate(this string text, params object[] args) => text.__(args);

        public static string ToTitleCase(this string text)
        {
            // This uses the current culture's TextInfo, which leaves words written entirely in
            // upper case as they are.
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text);
        }

        /// <summary>
        /// Splits camel-case or Pascal-case text into words and capitalises the first letter. For
        /// example, "numberOfUtmZones" gives "Number Of Utm Zones", and the acronym step then turns
        /// it into "Number Of UTM Zones". Null or empty input returns null.
        /// </summary>
        public static string ToSentence(this string text)
        {
            if (text == null || text.Length == 0)
            {
                return null;
            }

            StringBuilder builder = new StringBuilder(32);

            // Add the first character without checking for a trailing space
            builder.Append(char.ToUpper(text[0]));

            // we are checking just that numerator is not starting with a space case
            var isPrevNumeric = text[0].IsNumeric(true);
            var isNumeric = isPrevNumeric;

            for (int i = 1; i < text.Length; i++)
            {
                // Check for upper case letters or numbers and put in the space character as required
                isNumeric = text[i].IsNumeric(true);
                // Each run of characters for which IsNumeric(true) holds gets a single space
                // before its first character, and the rest of the run is appended as it is.
                if (isNumeric && !isPrevNumeric)
                {
                    builder.Append(" ");
                    builder.Append(text[i]);
                }
                else if (char.IsLower(text[i]) || isNumeric)
                {
                    builder.Append(text[i]);
                }
                else
                {
                    // Every character that is neither lower case nor numeric gets a space before
                    // it. This includes upper-case letters, but also existing spaces and
                    // punctuation.
                    builder.Append(" ");
                    builder.Append(text[i]);
                }
                isPrevNumeric = isNumeric;
            }
            string sentence = builder.ToString();

            //capitalize the following acronyms only when they appear in a sentence
            void capitalizeAcronym(string acronym)
            {
                // An acronym is upper-cased only at the very start of the text or when it has a
                // space on both sides. For example, "Utm" at the very end of the text is left
                // unchanged.
                if (sentence.StartsWith(acronym + " "))
                {
                    sentence = acronym.ToUpper() + sentence.Substring(acronym.Length);
                }

                string acroWithSpaces = " " + acronym + " ";
                if (sentence.Contains(acroWithSpaces))
                {
                    sentence = sentence.Replace(acroWithSpaces, acroWithSpaces.ToUpper());
                }
            }

            capitalizeAcronym("Nad");
            capitalizeAcronym("Wgs");
            capitalizeAcronym("Utm");

            return sentence;
        }

        public static string Repeat(this string value, int count)
        {
            // A count of 0 gives an empty string, and a negative count makes Enumerable.Repeat
            // throw ArgumentOutOfRangeException.
            return string.Concat(Enumerable.Repeat(value, count));
        }

        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            // A null source gives false, because the lifted comparison null >= 0 is false.
            return source?.IndexOf(toCheck, comp) >= 0;
        }

        public static string LimitLength(this string source, int maxLength)
        {
            // A negative maxLength always reaches Substring and throws. A null source throws as
            // soon as its Length is read.
            if (source.Length <= maxLength) return source; 
            return source.Substring(0, maxLength);
        }

        public static int CountOccurrences(this string haystack, string needle)
        {
            // Counts non-overlapping matches: "a,b,,c" with "," gives (6 - 3) / 1 = 3, while "aaa"
            // with "aa" gives (3 - 1) / 2 = 1. An empty needle makes Replace throw.
            int lengthToSubtract = haystack.Replace(needle, "").Length;
            return (haystack.Length - lengthToSubtract) / needle.Length;
        }

        public static string Join<T>(this IEnumerable<T> sequence, string separator="")
        {
            return string.Join(separator, sequence);
        }

        public static System.Globalization.NumberFormatInfo GetCompatibleNumberFormat(StatsFormat format)
        {
            var nfi = Thread.CurrentThread.CurrentCulture.NumberFormat;
            // Formats other than Comma return the current culture's number format.
            if (format == StatsFormat.Comma)
            {
                // The clone is needed because the invariant NumberFormatInfo is read-only, so
                // setting a property on it directly would throw. With no group separator and "."
                // as the decimal point, numbers cannot produce stray commas in comma-delimited
                // output.
                nfi = (System.Globalization.NumberFormatInfo)System.Globalization.CultureInfo.InvariantCulture.NumberFormat.Clone();
                nfi.NumberGroupSeparator = "";
            }
            return nfi;
        }


        public static StringBuilder AppendTable(this StringBuilder stringBuilder, IReadOnlyList<string[]> data, StatsFormat format)
        {
            if (stringBuilder == null)
            {
                stringBuilder = new StringBuilder();
            }

            // A null or empty data set leaves the builder, or the new empty one created above,
            // unchanged.
            if (data == null || !data.Any())
            {
                return stringBuilder;
            }

            if (format == StatsFormat.HumanReadable)
            {
                // The array is sized to the longest row, since rows may have different numbers of
                // cells.
                int[] columnWidths = new int[data.Max(x => x.Length)];

                foreach (var row in data)
                {
                    for (int i = 0; i < row.Length; i++)
                    {
                        // The <= test leaves each width at the longest cell plus one. For example,
                        // cells "ab" and "abcd" give width 5, and "ab" is padded to "ab" followed
                        // by three spaces.
                        if (columnWidths[i] <= row[i].Length)
                        {
                            columnWidths[i] = row[i].Length + 1;
                        }
                    }
                }

                foreach (var row in data)
                {
                    stringBuilder.AppendLine(string.Join("\t", row.Select((value, i) => value.PadRight(columnWidths[i]))));
                }
            }
            else
            {
                // In the delimited formats, cells are written as they are, with commas for Comma
                // and tabs for any other value.
                var delim = format == StatsFormat.Comma ? "," : "\t";
                foreach (var row in data)
                {
                    stringBuilder.AppendLine(string.Join(delim, row));
                }
            }
            return stringBuilder;
        }
        /// <summary>
        /// Combine two strings but prevent the result from becoming too long. This is particular useful for accumulating chars
        /// from a stream and preventing the accumulation to be infinitely large.
        /// The buffer will be cut at '\r' or '\n'. 
        /// </summary>
        /// <param name="buffer">String for the reading buffer. Cannot be null</param>
        /// <param name="readIn">String read from an input stream</param>
        /// <param name="maxChar">Maximum character allowed in the buffer</param>
        /// <param name="maxLineCount">Maximum number of lines. Whichever is higher - '\r' or '\n' - will be used to test the limit</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">Buffer cannot be null</exception>
        public static string ConcatAndLimitLength(this string buffer, string readIn, int maxChar = 1000, int maxLineCount = 100)
        {
            // Null readIn is treated as empty, while null buffer and non-positive limits throw
            // ArgumentException.
            if (buffer == null)
            {
                throw new ArgumentException(@"'buffer' cannot be null.", "buffer");
            }

            if (maxChar <= 0)
            {
                throw new ArgumentException(@"'maxChar' must be larger than 0.", "maxChar");
            }
            if (maxLineCount <= 0)
            {
                throw new ArgumentException(@"'maxLineCount' must be larger than 0.", "maxLineCount");
            }

            if (readIn == null)
            {
                readIn = string.Empty;
            }

            int readInLength = readIn.Length;
            // When readIn alone exceeds maxChar, only its last maxChar characters are kept and the
            // old buffer is dropped. Otherwise the buffer loses characters from its front: "abc"
            // plus "defgh" with maxChar 6 gives "cdefgh".
            if (readInLength > maxChar)
            {
                buffer = readIn.Substring(readInLength - maxChar);
            }
            else
            {
                int totalLength = buffer.Length + readInLength;
                if (totalLength > maxChar)
                {
                    buffer = buffer.Substring(totalLength - maxChar) + readIn;
                }
                else
                {
                    buffer += readIn;
                }
            }

            // A single pass replaces non-overlapping pairs, so "\r\r\r" becomes "\r\r". The result
            // can end up shorter than maxChar.
            buffer = buffer.Replace("\r\r", "\r");  // get rid of extra returns.

            // now find out whether it we need to concentrate on '\r' or '\n'
            int numberOfR = 0;
            int numberOfN = 0;
            foreach (var ch in buffer)
            {
                if (ch == '\r')
                {
                    numberOfR += 1;
                }
                if (ch == '\n')
                {
                    numberOfN += 1;
                }
            }

            char testEndChar = '\r';
            int numLines = numberOfR;
            // Whichever of '\r' or '\n' is more frequent decides what counts as a line end, and a
            // tie goes to '\r'.
            if(numberOfN > numberOfR)
            {
                testEndChar = '\n';
                numLines = numberOfN;
            }

            if(numLines > maxLineCount)
            {
                // Each line-end character lowers numLines, and skipping stops at the one that
                // brings it down to maxLineCount. Skip(1) then drops that character as well. For
                // example, with maxLineCount 2, "a\nb\nc\nd" becomes "b\nc\nd".
                buffer = new string(buffer.SkipWhile(s =>
                {
                    if (s == testEndChar) {
                        return --numLines > maxLineCount;
                    }
                    return true;
                }).Skip(1).ToArray());
            }
            
            return buffer;
        }

        /// <summary>
        /// Yields chunks lazily, with only the last one possibly shorter: "abcde" with size 2 gives
        /// "ab", "cd", "e". An empty string yields nothing. chunkSize must be positive, otherwise
        /// currPos never advances.
        /// </summary>
        public static IEnumerable<string> SplitIntoChunks(this string toSplit, int chunkSize)
        {

            int currPos = 0;
            while (currPos < toSplit.Length)
            {
                var toReturn = toSplit.Substring(currPos,Math.Min(chunkSize,toSplit.Length - currPos));

                yield return toReturn;

                currPos += chunkSize;
            }
        }
        public static bool EqualsIgnoringCase(this string a, string b)
        {
            // A null a throws NullReferenceException, while a null b simply gives false.
            return a.Equals(b, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool ContainsIgnoringCase(this string source, string toCheck)
        {
            return Contains(source, toCheck, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Normalizes and removes any non printable characters from a string
        /// </summary>
        public static string RemoveNonPrintableCharacters(this string objectData)
        {
            // The negative lookahead keeps tab, LF, CR and the characters 0x20 to 0x7E. Every
            // other character, including accented and other non-ASCII letters, is removed rather
            // than replaced.
            var pattern = @"(?![\t\n\r\u0020-\u007E])."; // remove anything that is not an ASCII printable character
            var rgx = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.Compiled);
            return rgx.Replace(objectData, "");
        }
    }
}
