/*
 * Builds form-encoded key=value strings with RFC 3986 percent-escaping for the OAuth2 requests.
 * CreateQueryString escapes each key and value through EscapeUriDataStringRfc3986. That method
 * escapes with Uri.EscapeDataString, then turns five reserved characters into uppercase %XX
 * through HexEscape and EscapeAsciiChar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BravaLor.Api.OAuth2.Authentication
{
    public static class MessagingUtils
    {
        private static readonly string[] UriRfc3986CharsToEscape = new[] { "!", "*", "'", "(", ")" };
        private static readonly char[] HexUpperChars = new[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        /// <summary>
        /// Writes three chars starting at pos and advances pos by 3, so the array needs that room;
        /// only the low byte is used, e.g. '(' (0x28) gives %28.
        /// </summary>
        internal static void EscapeAsciiChar(char ch, char[] to, ref int pos)
        {
            to[pos++] = '%';
            to[pos++] = HexUpperChars[(ch & 240) >> 4];
            to[pos++] = HexUpperChars[ch & 15];
        }


        /// <summary>
        /// http://tools.ietf.org/html/rfc3986 EscapeUriDataStringRfc3986
        /// </summary>
        public static string EscapeUriDataStringRfc3986(string value)
        {
            // Uri.EscapeDataString throws on null, so every key and value passed in must be
            // non-null.
            var sb = new StringBuilder(Uri.EscapeDataString(value));

            // Upgrade the escaping to full RFC 3986
            for (var i = 0; i < UriRfc3986CharsToEscape.Length; i++)
                sb.Replace(UriRfc3986CharsToEscape[i], HexEscape(UriRfc3986CharsToEscape[i][0]));

            return sb.ToString();
        }

        public static string CreateQueryString(IEnumerable<KeyValuePair<string, string>> args)
        {
            if (!args.Any())
                return string.Empty;
            var sb = new StringBuilder(args.Count() * 10);

            foreach (var p in args)
            {
                sb.Append(EscapeUriDataStringRfc3986(p.Key));
                sb.Append('=');
                sb.Append(EscapeUriDataStringRfc3986(p.Value));
                sb.Append('&');
            }
            // Drops the trailing '&', e.g. pairs (a,1) and (b,"x y") give a=1&b=x%20y.
            sb.Length -= 1;

            return sb.ToString();
        }

        public static string HexEscape(char character)
        {
            // Above 255 a char no longer fits in two hex digits, so it is rejected.
            if (character > 255)
            {
                throw new ArgumentOutOfRangeException("character");
            }

            var chArray = new char[3];
            int pos = 0;
            EscapeAsciiChar(character, chArray, ref pos);
            return new string(chArray);
        }
    }
}
