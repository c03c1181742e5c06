using System;
using System.Text;
using System.Text.RegularExpressions;

namespace CommonLib.HelperCode
{
    public static class Unicode2AsciiEncoding
    {
        public static string Encode(string unicode)
        {
            unicode = unicode.Replace("\\", "\\\\");
            StringBuilder buffer = new StringBuilder();
            foreach (char chr in unicode)
            {
                if (chr > 127)
                {
                    string tmp = @"\u";
                    tmp += ((int)chr).ToString("x4");
                    buffer.Append(tmp);
                }
                else
                {
                    buffer.Append(chr);
                }
            }
            return buffer.ToString();
        }

        public static string Decode(this string encodedAscii)
        {
            string randomTemporaryString = "_Qƞ⚒ČÛ☐bxȟ´©<⚖😽♭😒Ǹ¹IZ😙ĿĦȘÕ";
            encodedAscii = encodedAscii.Replace("\\\\", randomTemporaryString);
            Regex regex = new Regex(@"\\u(?<Value>[a-zA-Z0-9]{4})", RegexOptions.Compiled);
            return regex.Replace(
                encodedAscii,
                m => ((char)int.Parse(m.Groups["Value"].Value, 
                                        System.Globalization.NumberStyles.HexNumber))
                                            .ToString())
                                                .Replace(randomTemporaryString, "\\");
        }

        public static string Decode_Old(this string encodedAscii)
        {
            while (encodedAscii.Contains(@"\\"))
                encodedAscii = encodedAscii.Replace(@"\\", @"\");
            Regex regex = new Regex(@"\\u(?<Value>[a-zA-Z0-9]{4})", RegexOptions.Compiled);
            return regex.Replace(
                encodedAscii,
                m => ((char)int.Parse(m.Groups["Value"].Value, System.Globalization.NumberStyles.HexNumber)).ToString());
        }
    }
}
