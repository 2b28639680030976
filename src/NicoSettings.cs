/*
 * Stores the overlay's appearance settings as a checked dictionary, saves it to disk by an atomic
 * file swap, and tells subscribers when it changes. It also reads that dictionary to filter speech
 * text, by dropping comments with an excluded prefix and starring out listed words. It maps
 * overlay URLs to embedded assets, and decides which gift images and emote URLs may be rendered.
 * It opens a settings page whose messages load, save and list fonts through the same settings
 * object. It also splits a comment's text and stamp ranges into text and image parts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CylaVik.Reader {
    /// <summary>Persists only cosmetic overlay choices. Chat content is never stored.</summary>
    internal sealed class NicoSettings {
        /// <summary>
        /// Stays null when no profile is given, so the object then lives only in memory and Save
        /// skips the disk.
        /// </summary>
        private readonly string file;
        /// <summary>
        /// Save swaps in a whole new dictionary instead of changing this one, so a reader that
        /// copies the reference sees one consistent set of settings.
        /// </summary>
        private volatile Dictionary<string, object> values = new Dictionary<string, object> { {"showGifts", true} };
        /// <summary>
        /// Raised after the new values are in place, so a handler that reads CurrentJson gets the
        /// saved state.
        /// </summary>
        internal event Action Changed;

        /// <summary>
        /// A missing, oversized (over 16384 bytes), unreadable or invalid file leaves the default,
        /// in which only showGifts is set to true.
        /// </summary>
        internal NicoSettings(string profile = null) {
            if (profile == null) return;
            file = Path.Combine(profile, "nico-appearance.json");
            try {
                if (File.Exists(file) && new FileInfo(file).Length <= 16384)
                    values = Validated(Json.Map(Json.Codec().DeserializeObject(File.ReadAllText(file))));
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { } catch (InvalidOperationException) { }
        }
        internal static NicoSettings Load(string profile) { return new NicoSettings(profile); }
        internal string CurrentJson { get { return Json.Codec().Serialize(values); } }
        /// <summary>
        /// True only when the stored value is the boolean true; a missing key counts as false,
        /// although the default sets it.
        /// </summary>
        internal bool ShowGifts { get { return Equals(Json.Get(values, "showGifts"), true); } }
        /// <summary>
        /// Rejects the whole input by throwing ArgumentException if any known key has a bad value,
        /// and drops unknown keys, so a partly bad file or save never changes the settings.
        /// </summary>
        private static Dictionary<string, object> Validated(Dictionary<string, object> input) {
            if (input == null) throw new ArgumentException();
            Dictionary<string, object> output = new Dictionary<string, object> { { "showGifts", true } };
            foreach (string key in new[] { "originalFont", "englishFont", "originalColor", "englishColor", "pinnedColor" })
                if (input.ContainsKey(key)) {
                    string value = input[key] as string;
                    // Color keys need # and six hex digits, as in "#1a2B3c"; font keys allow 1 to
                    // 100 letters, marks, digits, spaces, dots, underscores, brackets and hyphens.
                    if (value == null || !Regex.IsMatch(value, key.EndsWith("Color", StringComparison.Ordinal) ? @"\A#[0-9a-fA-F]{6}\z" : @"\A[\p{L}\p{M}\p{N} ._()\-]{1,100}\z")) throw new ArgumentException();
                    output[key] = value;
                }
            foreach (string key in new[] { "showGifts", "showAvatar", "hideTranslation", "filterMode", "applyToSpeech" })
                if (input.ContainsKey(key)) {
                    if (!(input[key] is bool)) throw new ArgumentException();
                    output[key] = input[key];
                }
            if (input.ContainsKey("excludePrefixes")) {
                IList raw = input["excludePrefixes"] as IList;
                // At most 20 prefixes of up to 40 characters each; any control character rejects
                // the whole list.
                if (raw == null || raw.Count > 20) throw new ArgumentException();
                List<string> prefixes = new List<string>();
                foreach (object item in raw) {
                    string value = item as string;
                    if (value == null || value.Length > 40 || Regex.IsMatch(value, @"[\p{Cc}]")) throw new ArgumentException();
                    // FormKC and trimming match how SpeechText normalizes comments, so a
                    // full-width prefix matches half-width text; empty and duplicate entries are
                    // dropped after this step.
                    value = value.Normalize(NormalizationForm.FormKC).Trim();
                    if (value.Length > 0 && !prefixes.Contains(value)) prefixes.Add(value);
                }
                output["excludePrefixes"] = prefixes.ToArray();
            }
            return output;
        }
        internal void Save(Dictionary<string, object> input) {
            Dictionary<string, object> next = Validated(input);
            if (file != null) {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Writes to a uniquely named temporary file first, so a failed write never leaves
                // the real file half written.
                string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try {
                    File.WriteAllText(temp, Json.Codec().Serialize(next), new UTF8Encoding(false));
                    // File.Delete does not throw for a missing file, so the finally block only
                    // removes a temporary file that was not moved into place.
                    if (File.Exists(file)) File.Replace(temp, file, null);
                    else File.Move(temp, file);
                } finally { File.Delete(temp); }
            }
            values = next;
            Action changed = Changed;
            if (changed != null) changed();
        }
        /// <summary>
        /// Returns "" to skip a comment entirely, the text unchanged, or the text with each matched
        /// word replaced by one star per character.
        /// </summary>
        internal string SpeechText(string text) {
            Dictionary<string, object> snapshot = values;
            // Only an explicit false turns filtering off; a missing applyToSpeech still applies
            // prefixes and word masking.
            if (Equals(Json.Get(snapshot, "applyToSpeech"), false)) return text;
            string[] prefixes = Json.Get(snapshot, "excludePrefixes") as string[];
            if (prefixes != null && prefixes.Length > 0) {
                // Control, zero-width and direction characters become spaces before the check, so
                // they cannot hide an excluded prefix at the start.
                string normalized = Regex.Replace(text, @"[\x00-\x1f\x7f-\x9f\u200b-\u200f\u202a-\u202e\u2060-\u2069\ufeff]", " ").Normalize(NormalizationForm.FormKC).TrimStart();
                if (prefixes.Any(prefix => normalized.StartsWith(prefix, StringComparison.Ordinal))) return "";
            }
            if (!Equals(Json.Get(snapshot, "filterMode"), true)) return text;
            StringBuilder normalizedText = new StringBuilder();
            List<int> map = new List<int>();
            // Normalizes one character or surrogate pair at a time and records its start index in
            // the original text for every normalized character. A character that expands into two
            // keeps two map entries with the same index.
            for (int at = 0; at < text.Length;) {
                int next = at + (char.IsSurrogatePair(text, at) ? 2 : 1);
                string normalized = text.Substring(at, next - at).Normalize(NormalizationForm.FormKC);
                normalizedText.Append(normalized);
                for (int i = 0; i < normalized.Length; i++) map.Add(at);
                at = next;
            }
            // Matches run on the normalized text, so full-width or compatibility forms of a listed
            // word are found too.
            MatchCollection hits = masked.Matches(normalizedText.ToString());
            if (hits.Count == 0) return text;
            StringBuilder output = new StringBuilder();
            int last = 0;
            foreach (Match hit in hits) {
                // For example, a hit spanning four full-width characters at original indices 2 to
                // 5 gives s=2 and end=5. Then e=6, and four stars replace them.
                int s = map[hit.Index], end = map[hit.Index + hit.Length - 1];
                int e = end + (char.IsSurrogatePair(text, end) ? 2 : 1);
                // Skips a hit that starts inside a range already starred, which can happen when
                // several normalized characters map back to one original character.
                if (s >= last) {
                    output.Append(text, last, s - last);
                    for (int at = s; at < e; at += char.IsSurrogatePair(text, at) ? 2 : 1) output.Append('*');
                    last = e;
                }
            }
            return output.Append(text, last, text.Length - last).ToString();
        }
        /// <summary>
        /// Returns the embedded file name and sets its MIME type, or returns null for any path that
        /// is not listed. The emote case accepts only names present in the embedded image set.
        /// </summary>
        internal static string AssetForUrl(string path, out string mime) {
            mime = "application/javascript; charset=utf-8";
            switch (path) {
            case "/js/overlay-live-comments.js": return "overlay-live-comments.js";
            case "/js/comment-overlay-format.js": return "comment-overlay-format.js";
            case "/js/comment-policy.js": return "comment-policy.js";
            case "/css/overlay-live-comments.css": mime = "text/css; charset=utf-8"; return "overlay-live-comments.css";
            }
            if (path.StartsWith("/assets/tiktok-comment-emojis/", StringComparison.Ordinal) && images.Contains(path.Substring(30))) {
                mime = "image/png";
                return path.Substring(30);
            }
            return null;
        }
        internal static IEnumerable<string> StandardEmoteFiles { get { return images; } }
        /// <summary>
        /// Accepts only lowercase letters in brackets, so "[smile]" gives "smile.png", and returns
        /// its overlay path only if that image is embedded.
        /// </summary>
        internal static string StandardEmoteUrl(string token) {
            if (string.IsNullOrEmpty(token) || !Regex.IsMatch(token, @"\A\[[a-z]+\]\z")) return "";
            string file = token.Substring(1, token.Length - 2) + ".png";
            return images.Contains(file) ? "/assets/tiktok-comment-emojis/" + file : "";
        }
        internal static bool CanRenderGiftImage(string value) {
            Uri url;
            // Relative values are resolved against the service's media host; any result must be
            // https on the default port with no user info.
            if (string.IsNullOrEmpty(value) || value.Length > 2000 || !Uri.TryCreate(new Uri("https://media.streamservice.example"), value, out url) || url.Scheme != "https" || !url.IsDefaultPort || url.UserInfo != "") return false;
            // The service's own hosts may serve only the cached gift path: 24 hex characters plus
            // a png, webp or jpeg extension.
            if (url.Host == "media.streamservice.example" || url.Host == "mirror.streamservice.example")
                return Regex.IsMatch(url.AbsolutePath, @"\A/assets/cache/gifts/[a-f0-9]{24}\.(png|webp|jpe?g)\z", RegexOptions.IgnoreCase);
            // Other hosts pass only if they equal a listed domain or are a subdomain of one; no
            // path check applies here.
            return new[] { "tiktokcdn.com", "tiktokcdn-us.com", "tiktokcdn-eu.com", "byteimg.com", "ibyteimg.com", "byteoversea.com", "ibytedtos.com" }
                .Any(domain => url.Host == domain || url.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
        }
        private static readonly string[] pageFiles = { "settings.html", "settings.mjs", "renderer.css", "panel.css", "panel.mjs", "controller.mjs", "appearance.mjs", "comment-font-picker.mjs", "comment-policy.mjs", "font-labels.mjs", "youtube-speech.mjs", "lucide.min.js" };
        /// <summary>
        /// Embedded PNG resources with the "reader.nico." prefix, stored without its 12 characters,
        /// so they hold bare file names.
        /// </summary>
        private static readonly HashSet<string> images = new HashSet<string>(Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(n => n.StartsWith("reader.nico.", StringComparison.Ordinal) && n.EndsWith(".png", StringComparison.Ordinal)).Select(n => n.Substring(12)), StringComparer.Ordinal);
        private static readonly Regex masked = new Regex(@"死ね|しね|殺すぞ|ころすぞ|自殺しろ|きもい|キモい|くたばれ|ちんこ|まんこ|おっぱい|セックス|レイプ|(?<![a-z])(?:fuck(?:ing|er|ers)?|shit|bitch(?:es)?|asshole|cunt|nigger|faggot)(?![a-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        
        /// <summary>
        /// Copies the embedded page files into a new per-dialog folder under the profile, shows the
        /// page from there, and answers its messages with settings data.
        /// </summary>
        internal static async Task Open(Form dialog, string profile, NicoSettings settings) {
            string dir = Path.Combine(profile, "nico-editor", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Deletes only the files it wrote, then removes the folder without recursion; IO and
            // access errors are ignored, so a locked file leaves the folder behind.
            Action clean = () => { try { foreach (string file in pageFiles) File.Delete(Path.Combine(dir, file)); Directory.Delete(dir, false); } catch (IOException) { } catch (UnauthorizedAccessException) { } };
            dialog.FormClosed += (s, e) => clean();
            foreach (string file in pageFiles) File.WriteAllBytes(Path.Combine(dir, file), BrowserLiveWindow.Embedded("reader.nico." + file));
            await BrowserLiveWindow.ShowAssetPage(dialog, dir, "settings.html", profile, null, delegate(string raw, Action<string> reply) {
                // A message that is null, oversized, has a bad id or has an unknown action gets no
                // reply at all.
                if (raw == null || raw.Length > 16384) return;
                JavaScriptSerializer serializer = Json.Codec();
                string id = "";
                try {
                    Dictionary<string, object> msg = Json.Map(serializer.DeserializeObject(raw));
                    id = Json.Text(Json.Get(msg, "id"));
                    if (!Regex.IsMatch(id, @"\A\d{1,8}\z")) return;
                    string action = Json.Text(Json.Get(msg, "action"));
                    object result;
                    switch (action) {
                    case "close":
                        // Queues the close on the form's message loop instead of closing inside
                        // the message callback; no reply is sent.
                        dialog.BeginInvoke((Action)dialog.Close);
                        return;
                    case "fonts":
                        using (System.Drawing.Text.InstalledFontCollection fonts = new System.Drawing.Text.InstalledFontCollection()) result = new { fonts = fonts.Families.Select(f => new { family = f.Name, label = f.Name }).ToArray() };
                        break;
                    case "save":
                    case "load":
                        // Save and load both reply with the freshly read stored settings. An
                        // invalid save throws in Validated, and the catch then replies with the
                        // fixed error message under the same id.
                        if (action == "save") settings.Save(Json.Map(Json.Get(msg, "appearance")));
                        result = new { appearance = serializer.DeserializeObject(settings.CurrentJson), available = true, ok = true };
                        break;
                    default:
                        return;
                    }
                    reply(serializer.Serialize(new { id = id, result = result }));
                } catch (Exception) { reply(serializer.Serialize(new { id = id, error = "表示設定を読み書きできませんでした。" })); }
            });
        }
    }

    /// <summary>
    /// A text part uses text; an image part uses url and alt.
    /// </summary>
    internal sealed class InlineEmotePart {
        public string type;
        public string text;
        public string url;
        public string alt;
    }

    internal static class InlineEmotes {
        private static readonly string[] cdns = { "tiktokcdn.com", "tiktokcdn-us.com", "tiktokcdn-eu.com", "tiktokstaticb.com", "tiktokv.com", "byteimg.com", "ibyteimg.com", "byteoversea.com", "ibytedtos.com", "ggpht.com", "googleusercontent.com", "twitcasting.tv", "nimg.jp", "nicovideo.jp" };

        /// <summary>
        /// Returns the normalized absolute https URL if its host is allowed, otherwise "". Some
        /// hosts are allowed only under specific path prefixes.
        /// </summary>
        internal static string ImageUrl(string value) {
            Uri url;
            if (string.IsNullOrEmpty(value) || value.Length > 3200 || !Uri.TryCreate(value, UriKind.Absolute, out url) || url.Scheme != "https" || !url.IsDefaultPort || url.UserInfo.Length != 0) return "";
            string host = url.Host;
            bool allowed = cdns.Any(domain => host == domain || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase))
                || host == "img-twitcasting.s3-us-west-1.amazonaws.com"
                || (host == "fonts.gstatic.com" && url.AbsolutePath.StartsWith("/s/e/", StringComparison.Ordinal))
                || (host == "www.youtube.com" && url.AbsolutePath.StartsWith("/s/gaming/emoji/", StringComparison.Ordinal))
                || (host == "static-cdn.jtvnw.net" && (url.AbsolutePath.StartsWith("/emoticons/v1/", StringComparison.Ordinal) || url.AbsolutePath.StartsWith("/emoticons/v2/", StringComparison.Ordinal)));
            return allowed ? url.AbsoluteUri : "";
        }

        /// <summary>
        /// Appends to the last part when it is text, so neighbouring text pieces stay merged into
        /// one part.
        /// </summary>
        private static void AddText(List<InlineEmotePart> parts, string value) {
            if (string.IsNullOrEmpty(value)) return;
            if (parts.Count != 0 && parts[parts.Count - 1].type == "text") {
                parts[parts.Count - 1].text += value;
                return;
            }
            parts.Add(new InlineEmotePart { type = "text", text = value });
        }

        /// <summary>
        /// For example, text "hi [x] yo" with one stamp at 3, length 3, gives text "hi ", an image
        /// with alt "[x]", and text " yo". A prefix such as "A: " merges into the first text part.
        /// </summary>
        internal static List<InlineEmotePart> Parts(Comment c, string prefix = "") {
            List<InlineEmotePart> parts = new List<InlineEmotePart>();
            // An empty result means nothing to render as parts; gifts, comments without stamps and
            // comments with no usable image all end this way.
            if (c.IsGift || c.Stamps == null || c.Stamps.Length == 0) return parts;
            string source = c.Text ?? "";
            int copied = 0, images = 0;
            AddText(parts, prefix);
            foreach (Stamp stamp in c.Stamps) {
                // Stamps must come in order and must not overlap; one that starts before the
                // copied position or runs past the text is skipped, and its range stays in the
                // text.
                if (stamp == null || stamp.At < copied || stamp.At > source.Length || stamp.Length < 0 || stamp.Length > source.Length - stamp.At) continue;
                string url = ImageUrl(stamp.ImageUrl);
                // When the remote URL is not allowed, the stamp's token is tried as a standard
                // embedded emote.
                if (url.Length == 0) url = NicoSettings.StandardEmoteUrl(stamp.Token);
                string alt = stamp.Length > 0 ? source.Substring(stamp.At, stamp.Length) : "";
                if (alt.Length == 0 || alt == "￼") alt = "[スタンプ]";
                if (stamp.At > copied) AddText(parts, source.Substring(copied, stamp.At - copied));
                // After 64 images, further stamps are rendered as their alt text.
                if (url.Length > 0 && images < 64) {
                    parts.Add(new InlineEmotePart { type = "image", url = url, alt = alt });
                    images++;
                } else AddText(parts, alt);
                copied = stamp.At + stamp.Length;
            }
            if (images == 0) {
                parts.Clear();
                return parts;
            }
            // Copies the remaining text after the last stamp.
            if (copied < source.Length) AddText(parts, source.Substring(copied));
            return parts;
        }
    }
}
