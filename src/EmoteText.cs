/*
 * Finds the emote stamps in a comment and rewrites the comment for display or speech. Stamps come
 * either from platform data (page packets, stored history rows, legacy emote lists), which name a
 * token, a span of the text and an image, or from codes written in the text itself: YouTube's
 * ":name:" and TikTok's standard "[name]" emotes. Transform replaces every stamp by the reading the
 * user gave its token; without one a stamp stays visible on screen and is left out of speech.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CylaVik.Reader {
    internal static class EmoteText {
        /// <summary>
        /// More stamps than this in one comment are dropped, matching the history and image caps.
        /// </summary>
        const int MaxStamps = 64;
        /// <summary>
        /// Group 1 is a colon code that holds at least one letter or underscore, so a time such as
        /// "12:30:45" is not a code; group 2 is a bracketed lowercase code.
        /// </summary>
        static readonly Regex codes = new Regex(@"(:(?=[A-Za-z0-9_+\-]*[A-Za-z_])[A-Za-z0-9_+\-]{1,100}:)|(\[[a-z]{1,40}\])", RegexOptions.CultureInvariant);
        const string Placeholder = "[スタンプ]";

        /// <summary>
        /// A reading key: 1 to 220 characters (the settings file's key limit) with no whitespace,
        /// control or format characters, no broken surrogate pair and no U+FFFC placeholder.
        /// </summary>
        internal static bool ValidToken(string token) {
            if (string.IsNullOrEmpty(token) || token.Length > 220) return false;
            for (int i = 0; i < token.Length; i++) {
                char c = token[i];
                if (char.IsHighSurrogate(c) && i + 1 < token.Length && char.IsLowSurrogate(token[i + 1])) { i++; continue; }
                if (char.IsSurrogate(c) || char.IsWhiteSpace(c) || char.IsControl(c) || c == '￼'
                    || char.GetUnicodeCategory(c) == UnicodeCategory.Format) return false;
            }
            return true;
        }

        /// <summary>
        /// Stamps of a comment whose source is unknown. Entries of data's "emotes" list (emoteId,
        /// placeInComment, emoteImageUrl) become platform stamps, covering a U+FFFC at their place
        /// or else zero-length; the rest of the text is searched for both kinds of codes.
        /// </summary>
        internal static Stamp[] Parse(string text, Dictionary<string, object> data) {
            text = text ?? "";
            var platform = new List<Stamp>();
            IList emotes = Json.Get(data, "emotes") as IList;
            if (emotes != null) foreach (object value in emotes) {
                Dictionary<string, object> item = Json.Map(value);
                object place = Json.Get(item, "placeInComment");
                if (!(place is int)) continue;
                int at = (int)place;
                int length = at < text.Length && text[at] == '￼' ? 1 : 0;
                Add(platform, text, at, length, Json.Get(item, "emoteId") as string, Json.Get(item, "emoteImageUrl") as string);
            }
            return Merge(text, platform, false, false);
        }

        /// <summary>
        /// Stamps from a page packet or stored rows: each item gives at, length (missing means 0),
        /// token and imageUrl. Items outside the text, with a bad token or overlapping an earlier
        /// stamp are dropped. Codes in the gaps that use the source's own emote syntax (colon codes
        /// on YouTube, bracket codes on TikTok) are taken as emotes, not as possible literals.
        /// </summary>
        internal static Stamp[] ParsePacket(string text, object stamps, string source) {
            text = text ?? "";
            var platform = new List<Stamp>();
            IList items = stamps as IList;
            if (items != null) foreach (object value in items) {
                Dictionary<string, object> item = Json.Map(value);
                object at = Json.Get(item, "at"), length = Json.Get(item, "length");
                if (!(at is int) || (length != null && !(length is int))) continue;
                Add(platform, text, (int)at, length == null ? 0 : (int)length, Json.Get(item, "token") as string, Json.Get(item, "imageUrl") as string);
            }
            return Merge(text, platform, string.Equals(source, LivePlatform.YouTube.Name, StringComparison.OrdinalIgnoreCase),
                string.Equals(source, LivePlatform.TikTok.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds a platform stamp if its span lies inside the text without splitting a surrogate
        /// pair and its token is valid. Only allowed image hosts are kept.
        /// </summary>
        static void Add(List<Stamp> stamps, string text, int at, int length, string token, string imageUrl) {
            if (at < 0 || length < 0 || at > text.Length || length > text.Length - at || !ValidToken(token)
                || (at < text.Length && char.IsLowSurrogate(text[at])) || (at + length < text.Length && char.IsLowSurrogate(text[at + length]))) return;
            stamps.Add(new Stamp { At = at, Length = length, Token = token, ImageUrl = InlineEmotes.ImageUrl(imageUrl), FromPlatform = true });
        }

        /// <summary>
        /// Orders the platform stamps by position, drops overlaps, and fills the gaps between them
        /// with codes found in the text. A code may be ordinary typing, so it is marked
        /// PossibleLiteral unless its kind is the source's own syntax. A bracket code counts only
        /// when it is a known standard emote.
        /// </summary>
        static Stamp[] Merge(string text, List<Stamp> platform, bool colonsNative, bool bracketsNative) {
            var result = new List<Stamp>();
            int copied = 0;
            foreach (Stamp stamp in platform.OrderBy(s => s.At).Concat(new Stamp[] { null })) {
                if (stamp != null && stamp.At < copied) continue;
                int end = stamp == null ? text.Length : stamp.At;
                for (Match m = codes.Match(text, copied, end - copied); m.Success; m = m.NextMatch()) {
                    bool colon = m.Groups[1].Success;
                    if (!colon && NicoSettings.StandardEmoteUrl(m.Value).Length == 0) continue;
                    result.Add(new Stamp { At = m.Index, Length = m.Length, Token = m.Value, PossibleLiteral = colon ? !colonsNative : !bracketsNative });
                }
                if (stamp == null) break;
                result.Add(stamp);
                copied = stamp.At + stamp.Length;
            }
            return result.Take(MaxStamps).ToArray();
        }

        /// <summary>
        /// The comment's text with every stamp replaced by its non-empty reading. A stamp without
        /// one stays visible when overlay is true (its own text, or [スタンプ] for an empty span or
        /// a U+FFFC placeholder); for speech it is dropped, except that a possible literal code the
        /// readings do not list at all is read as typed. Stray U+FFFC characters follow the same
        /// rule. Stamps that are out of order or outside the text are ignored.
        /// </summary>
        internal static string Transform(Comment comment, Dictionary<string, string> readings, bool overlay) {
            string text = comment.Text ?? "";
            var output = new StringBuilder();
            int copied = 0;
            foreach (Stamp stamp in comment.Stamps ?? new Stamp[0]) {
                if (stamp == null || stamp.At < copied || stamp.At > text.Length || stamp.Length < 0 || stamp.Length > text.Length - stamp.At) continue;
                output.Append(Plain(text.Substring(copied, stamp.At - copied), overlay));
                string span = text.Substring(stamp.At, stamp.Length), reading = null;
                bool listed = readings != null && stamp.Token != null && readings.TryGetValue(stamp.Token, out reading);
                if (!string.IsNullOrEmpty(reading)) output.Append(reading);
                else if (overlay) output.Append(span.Length == 0 || span == "￼" ? Placeholder : span);
                else if (!listed && stamp.PossibleLiteral) output.Append(span);
                copied = stamp.At + stamp.Length;
            }
            return output.Append(Plain(text.Substring(copied), overlay)).ToString();
        }

        static string Plain(string text, bool overlay) { return text.Replace("￼", overlay ? Placeholder : ""); }
    }
}
