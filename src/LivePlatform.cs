/*
 * Reads and normalises live-stream targets on several platforms and keeps a bounded history of
 * received comments on disk. LivePlatform turns user input into one canonical https chat address
 * per platform and decides which hosts a page for that platform may open. LiveTargetSettings and
 * LiveSlot hold a saved target and its current connection state. CommentHistory writes at most the
 * newest Limit comments, stored oldest first, to a JSON file in the profile folder. On load it
 * rejects the whole file or skips single entries that break the same field limits, and rebuilds
 * emote stamps through EmoteText.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CylaVik.Reader {
    /// <summary>
    /// One fixed instance per platform; identity comparisons such as this == TikTok pick the
    /// per-platform rules, so no other instances can exist outside the private constructor.
    /// </summary>
    internal sealed class LivePlatform {
        internal readonly string Id, Name, Host, InputLabel, Example;
        /// <summary>
        /// Null when no room pattern is passed, which makes RoomId and Address return null and
        /// AllowsNavigation return false.
        /// </summary>
        private readonly Regex roomPattern;

        internal static readonly LivePlatform TikTok = new LivePlatform(
            "tiktok", "TikTok", "www.tiktok.com", "TikTokのIDまたは配信URL", "@user",
            "/@([A-Za-z0-9._]{1,24})/live");
        /// <summary>
        /// Has no host and no room pattern, so every address, room and navigation check for it
        /// fails.
        /// </summary>
        internal static readonly LivePlatform YouTube = new LivePlatform(
            "youtube", "YouTube", null, "YouTubeの配信URLまたは動画ID", "https://www.youtube.com/watch?v=abcdefghijk", null);
        internal static readonly LivePlatform Twitch = new LivePlatform(
            "twitch", "Twitch", "www.twitch.tv", "Twitchのチャンネル名またはURL", "https://www.twitch.tv/channel",
            "/popout/([A-Za-z0-9_]{1,25})/chat");
        /// <summary>
        /// The optional one-to-three-letter prefix with a colon lets IDs like "c:example" match;
        /// the rest must start with a letter, digit or underscore.
        /// </summary>
        internal static readonly LivePlatform TwitCasting = new LivePlatform(
            "twitcasting", "ツイキャス", "twitcasting.tv", "ツイキャスの配信者IDまたはURL", "https://twitcasting.tv/c:example",
            "/((?:[a-z]{1,3}:)?[A-Za-z0-9_][A-Za-z0-9_.-]{0,99})");
        internal static readonly LivePlatform Nico = new LivePlatform(
            "nicolive", "ニコニコ生放送", "live.nicovideo.jp", "ニコニコ生放送の番組IDまたはURL", "https://live.nicovideo.jp/watch/lv123456789",
            "/watch/(lv[0-9]{1,12})");
        /// <summary>
        /// ById and ForRoom return the first match in this order.
        /// </summary>
        internal static readonly LivePlatform[] All = { TikTok, YouTube, Twitch, TwitCasting, Nico };

        private LivePlatform(string id, string name, string host, string label, string example, string room) {
            Id = id;
            Name = name;
            Host = host;
            InputLabel = label;
            Example = example;
            // The pattern is anchored to the whole path and allows one trailing slash, so
            // "/@user/live/" still matches but "/@user/live/x" does not.
            if (room != null)
                roomPattern = new Regex("\\A" + room + "/?\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        public override string ToString() {
            return Name;
        }

        internal static LivePlatform ById(string id) {
            return Array.Find(All, p => p.Id == id);
        }

        /// <summary>
        /// Accepts only the platform's exact main host, not its alternate hosts, and returns the
        /// captured room ID or null.
        /// </summary>
        internal string RoomId(Uri uri) {
            if (roomPattern == null || !BrowserLiveWindow.IsHttps(uri) || uri.Host != Host)
                return null;
            Match m = roomPattern.Match(uri.AbsolutePath);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Returns null when no platform recognises the address as one of its rooms.
        /// </summary>
        internal static LivePlatform ForRoom(Uri uri) {
            return Array.Find(All, p => p.RoomId(uri) != null);
        }

        /// <summary>
        /// Any host other than the main host must be listed below; TikTok alone accepts every
        /// subdomain of tiktok.com.
        /// </summary>
        internal bool AllowsNavigation(Uri uri) {
            if (roomPattern == null || !BrowserLiveWindow.IsHttps(uri))
                return false;
            if (uri.Host == Host)
                return true;
            if (this == TikTok)
                return uri.Host == "tiktok.com" || uri.Host.EndsWith(".tiktok.com", StringComparison.Ordinal);
            if (this == Twitch)
                return uri.Host == "twitch.tv" || uri.Host == "passport.twitch.tv";
            if (this == TwitCasting)
                return uri.Host == "ssl.twitcasting.tv" || uri.Host == "ja.twitcasting.tv";
            // Only Nico reaches this line, because YouTube has already returned false.
            return uri.Host == "account.nicovideo.jp" || uri.Host == "oauth.nicovideo.jp" || uri.Host == "www.nicovideo.jp";
        }

        /// <summary>
        /// Returns a canonical chat URL or null. A URL input is reduced to its room ID first; the
        /// ID is then rebuilt into a path and checked again against the room pattern.
        /// </summary>
        internal Uri Address(string input) {
            string value = (input ?? "").Trim();
            // Empty input or input longer than 2048 characters is rejected before any parsing.
            if (roomPattern == null || value.Length == 0 || value.Length > 2048)
                return null;
            if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                Uri uri;
                if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || !BrowserLiveWindow.IsHttps(uri))
                    return null;
                // An address that is already canonical gives its ID directly; otherwise the
                // alternate hosts and page shapes below are tried.
                value = RoomId(uri);
                if (value == null) {
                    string path = uri.AbsolutePath.TrimEnd('/');
                    if (this == TikTok && uri.Host == "tiktok.com")
                        value = Group(path, "/@([A-Za-z0-9._]{1,24})/live");
                    else if (this == Twitch && (uri.Host == "twitch.tv" || uri.Host == Host))
                        value = Group(path, "/([A-Za-z0-9_]{1,25})(?:/chat)?") ?? Group(path, "/popout/([A-Za-z0-9_]{1,25})/chat");
                    else if (this == TwitCasting && (uri.Host == "ja.twitcasting.tv" || uri.Host == Host))
                        value = Group(path, "/((?:[a-z]{1,3}:)?[A-Za-z0-9_][A-Za-z0-9_.-]{0,99})(?:/movie/[0-9]+)?");
                    // A URL whose host or path fits none of the platform's shapes yields no
                    // address.
                    if (value == null)
                        return null;
                }
            } else if (this != Nico && value.StartsWith("@", StringComparison.Ordinal)) {
                value = value.Substring(1);
            }
            string roomPath = this == TikTok ? "/@" + value + "/live" : this == Twitch ? "/popout/" + value + "/chat"
                : this == Nico ? "/watch/" + value : "/" + value;
            Match m = roomPattern.Match(roomPath);
            // Requiring the captured group to equal the whole value rejects trailing characters
            // that the pattern's optional slash would absorb: TwitCasting "user/" builds "/user/",
            // which matches with group "user", so it is refused.
            if (!m.Success || m.Groups[1].Value != value || value == "." || value == "..")
                return null;
            return new Uri("https://" + Host + (this == Twitch || this == Nico ? roomPath.ToLowerInvariant() : roomPath));
        }

        /// <summary>
        /// Matches the whole string case-insensitively and returns capture group 1, or null.
        /// </summary>
        private static string Group(string value, string pattern) {
            Match match = Regex.Match(value, "\\A" + pattern + "\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return match.Success ? match.Groups[1].Value : null;
        }
    }

    internal sealed class LiveTargetSettings {
        public string Id { get; set; }
        public string PlatformId { get; set; }
        public Dictionary<string, string> Rooms { get; set; }

        public LiveTargetSettings() {
            // Each new target gets a fresh 32-hex-digit GUID in "N" format.
            Id = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// True only for the "N" format without dashes and braces, and never for the all-zero GUID.
        /// </summary>
        internal static bool ValidId(string value) {
            Guid id;
            return Guid.TryParseExact(value, "N", out id) && id != Guid.Empty;
        }
    }

    internal sealed class LiveSlot {
        internal readonly LiveTargetSettings Target;
        internal string ActiveLabel, ActiveTarget;
        internal CancellationTokenSource Connection;
        internal string Status = "未接続";
        internal LiveSlot(LiveTargetSettings target = null) {
            Target = target;
        }
    }

    internal static class CommentHistory {
        /// <summary>
        /// Caps both the saved entries and the Name and Room lengths.
        /// </summary>
        internal const int Limit = 100;
        /// <summary>
        /// A file larger than 16 MiB is refused before it is read.
        /// </summary>
        private const int MaxBytes = 16 * 1024 * 1024;
        private const string FileName = "comment-history.json";

        private sealed class Entry {
            public string Time, Source, Room, Name, Text;
            public string Kind, EventId, ListenerId, AvatarUrl, GiftName, GiftImageUrl;
            public int? GiftQuantity, GiftUnitCoins, VisitDays;
            public long Seq;
            public PlatformStamp[] Emotes;
        }

        private sealed class PlatformStamp {
            public string Id { get; set; }
            public int Offset;
            public string Token;
            public int? Length;
            public string ImageUrl;
        }

        internal static void Save(string profile, IEnumerable<Comment> newestFirst) {
            // Takes the first Limit items of the newest-first sequence and reverses them, so the
            // file holds the newest Limit comments from oldest to newest. Only stamps that come
            // from the platform or carry an image URL are kept, at most 64 per comment.
            Entry[] items = newestFirst.Take(Limit).Reverse().Select(c => new Entry {
                Time = c.Received.ToString("o", CultureInfo.InvariantCulture),
                Name = Json.Limit(c.Name ?? "", Limit),
                Source = Json.Limit(c.Source ?? "", 48),
                Room = Json.Limit(c.Room ?? "", Limit),
                Kind = c.LiveKind,
                Text = Json.Limit(c.Text ?? "", 500),
                EventId = Json.Limit(c.Id ?? "", 255),
                ListenerId = Json.Limit(c.ListenerId ?? "", 200),
                AvatarUrl = SuikaLogState.ImageUrl(c.AvatarUrl),
                GiftName = Json.Limit(c.GiftName ?? "", 160),
                GiftImageUrl = SuikaLogState.ImageUrl(c.GiftImageUrl),
                GiftQuantity = c.GiftQuantity,
                GiftUnitCoins = c.GiftUnitCoins,
                Seq = c.LogSeq,
                VisitDays = c.VisitDays,
                Emotes = c.Stamps.Where(s => s.FromPlatform || !string.IsNullOrEmpty(s.ImageUrl)).Take(64).Select(s => new PlatformStamp {
                    Offset = s.At, Length = s.Length, Token = s.Token, ImageUrl = InlineEmotes.ImageUrl(s.ImageUrl)
                }).ToArray()
            }).ToArray();
            // The random temp name keeps concurrent saves from writing the same file.
            string path = Path.Combine(profile, FileName), tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            Directory.CreateDirectory(profile);
            try {
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(tmp, Json.Codec().Serialize(items), new UTF8Encoding(false));
                // The existing file is swapped only after the new content is fully written, so a
                // failed write leaves the previous history in place.
                if (File.Exists(path))
                    File.Replace(tmp, path, null);
                else
                    File.Move(tmp, path);
            } finally {
                // Removes the temp file when the write, replace or move throws.
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
        }

        /// <summary>
        /// An iterator, so nothing is read and no exception is thrown until the result is
        /// enumerated.
        /// </summary>
        internal static IEnumerable<Comment> Load(string profile) {
            string path = Path.Combine(profile, FileName);
            // A missing file gives an empty sequence.
            if (!File.Exists(path))
                yield break;
            if (new FileInfo(path).Length > MaxBytes)
                throw new InvalidDataException("コメント履歴のサイズが大きすぎます。");
            Entry[] entries = Json.Codec().Deserialize<Entry[]>(File.ReadAllText(path));
            // A null result or more than Limit entries rejects the whole file, while the checks
            // below drop only the offending entry.
            if (entries == null || entries.Length > Limit)
                throw new InvalidDataException("コメント履歴の形式が不正です。");
            foreach (Entry e in entries) {
                DateTime time;
                // Skips null entries, missing or overlong Text, Name or Source, kinds other than
                // chat, pin or gift, and times not in round-trip "o" format.
                if (e == null || e.Text == null || e.Text.Length > 500 || e.Name == null || e.Name.Length > Limit || e.Source == null || e.Source.Length > 48 || (e.Kind != "chat" && e.Kind != "pin" && e.Kind != "gift") || !DateTime.TryParseExact(e.Time, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time))
                    continue;
                // Optional fields are cut to the same caps Save uses, and History marks the
                // comment as restored rather than live.
                yield return new Comment {
                    Received = time,
                    History = true,
                    Source = e.Source,
                    Room = Json.Limit(e.Room ?? "", Limit),
                    Name = e.Name,
                    Text = e.Text,
                    LiveKind = e.Kind,
                    Id = Json.Limit(e.EventId ?? "", 255),
                    ListenerId = Json.Limit(e.ListenerId ?? "", 200),
                    AvatarUrl = SuikaLogState.ImageUrl(e.AvatarUrl),
                    GiftName = Json.Limit(e.GiftName ?? "", 160),
                    GiftImageUrl = SuikaLogState.ImageUrl(e.GiftImageUrl),
                    GiftQuantity = e.GiftQuantity,
                    GiftUnitCoins = e.GiftUnitCoins,
                    LogSeq = e.Seq,
                    VisitDays = e.VisitDays,
                    Stamps = RestoreStamps(e)
                };
            }
        }

        /// <summary>
        /// Null rows are dropped and at most 64 kept.
        /// </summary>
        private static Stamp[] RestoreStamps(Entry e) {
            PlatformStamp[] rows = (e.Emotes ?? new PlatformStamp[0]).Where(s => s != null).Take(64).ToArray();
            // If any row has a Token, all rows are passed as at/length/token/imageUrl packets to
            // EmoteText.ParsePacket together with the source.
            if (rows.Any(s => s.Token != null)) {
                Dictionary<string, object>[] raw = rows.Select(s => new Dictionary<string, object> { { "at", s.Offset }, { "length", s.Length }, { "token", s.Token }, { "imageUrl", s.ImageUrl } }).ToArray();
                return EmoteText.ParsePacket(e.Text, raw, e.Source);
            } else {
                // Otherwise rows are read by their Id, skipping empty Ids and those over 200
                // characters. Save never sets Id, so for its rows this passes an empty emote list
                // to EmoteText.Parse.
                Dictionary<string, object>[] legacy = rows.Where(s => !string.IsNullOrEmpty(s.Id) && s.Id.Length <= 200).Select(s => new Dictionary<string, object>{
                    { "emoteId", s.Id },
                    { "placeInComment", s.Offset },
                    { "emoteImageUrl", s.ImageUrl }
                }).ToArray();
                return EmoteText.Parse(e.Text, new Dictionary<string, object> { { "emotes", legacy } });
            }
        }
    }
}
