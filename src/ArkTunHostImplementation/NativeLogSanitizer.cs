using System;
using System.Text.RegularExpressions;

namespace ArkTunHostImplementation
{
    /// <summary>
    /// Makes native and exception text fit one line of a log or a reply file. '|', digits and
    /// GUIDs pass unchanged, so whole replies such as "OK|&lt;up&gt;|&lt;down&gt;" can be cleaned,
    /// and cleaning twice gives the same text as cleaning once.
    /// </summary>
    internal static class NativeLogSanitizer
    {
        /// <summary>
        /// Line breaks (CR, LF, NEL, U+2028, U+2029) and every other control character.
        /// </summary>
        static readonly Regex Breaks = new Regex(@"[\u0000-\u001F\u007F\u0085\u2028\u2029]");
        /// <summary>
        /// The value after a password, uuid or private_key key, quoted or bare, for example
        /// "password":"x" or uuid=x. The replacement "***" matches again and stays "***".
        /// </summary>
        static readonly Regex Secret = new Regex(
            @"((?:password|uuid|private_key)""?\s*[:=]\s*)(""(?:[^""\\]|\\.)*""|[^\s,;&|}""]+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// URL user info, for example the uuid in "vless://uuid@host:443".
        /// </summary>
        static readonly Regex UserInfo = new Regex(@"(?<=://)[^/\s@|]+@", RegexOptions.CultureInvariant);
        const int StatusDetailLength = 512;

        /// <summary>
        /// Null gives "". Control characters become spaces before secrets are masked, so the
        /// masking never sees a line break and never adds one.
        /// </summary>
        internal static string Clean(string value)
        {
            if (value == null) return "";
            string line = Breaks.Replace(value, " ");
            line = Secret.Replace(line, "$1***");
            return UserInfo.Replace(line, "***@");
        }

        /// <summary>
        /// One field of a '|'-separated reply: '|' replaced by a space before cleaning, so the
        /// masking sees the final separators, then trimmed and cut at 512 characters. Null or
        /// blank gives "".
        /// </summary>
        internal static string StatusDetail(string value)
        {
            string detail = Clean((value ?? "").Replace('|', ' ')).Trim();
            return detail.Length > StatusDetailLength ? detail.Substring(0, StatusDetailLength).TrimEnd() : detail;
        }
    }
}
