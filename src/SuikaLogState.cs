/*
 * Keeps the streamer's recent comment log in memory and persists per-profile log preferences as
 * JSON: per-window display settings, muted listener keys, nicknames and entry-greeting actions.
 * Incoming comments pass through Accept, which numbers them, marks first or returning visits and
 * trims the log. Handle serves the log page's commands: snapshots, incremental changes, settings
 * edits, mutes and aliases, greeting setup and speech tests. Every command except "state" must
 * echo the scope hash, which ties requests to the profile folder. Changes to preferences go
 * through Edit, which writes a backup and the main file before swapping the in-memory copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CylaVik.Reader {
internal sealed class SuikaLogState {
	/// <summary>
	/// The constructor reads the main file first and falls back to the backup only when the main
	/// file is missing or unreadable.
	/// </summary>
	private const string FileName = "comment-log-preferences.json";
	private const string BackupName = "comment-log-preferences.previous.json";
	private readonly string profile;
	private readonly string scope;
	private Preferences prefs;
	/// <summary>
	/// Ordered by ascending LogSeq, oldest first, and capped at 100 entries by Accept.
	/// </summary>
	private readonly List<Comment> rows = new List<Comment>();
	/// <summary>
	/// Maps a listener key to the latest day number seen for it; an entry is dropped once none of
	/// that listener's rows remain in the log.
	/// </summary>
	private readonly Dictionary<string, int> visitDays = new Dictionary<string, int>();
	/// <summary>
	/// Highest LogSeq handed out or accepted so far; it only ever grows.
	/// </summary>
	private long sequence;
	/// <summary>
	/// Reported to the page in State; a successful Edit clears it.
	/// </summary>
	private string storageError = "";
	/// <summary>
	/// Supplies voice id to display name. When unset, Voices returns an empty map, so EntrySave
	/// then accepts only the empty voice.
	/// </summary>
	internal Func<Dictionary<string, string>> VoiceChoices { get; set; }
	internal bool Separate { get { return prefs.SeparateWindows; } }
	internal string Scope { get { return scope; } }
	internal long Latest { get { return sequence; } }
	internal long Oldest { get { return rows.Count == 0 ? 0 : rows[0].LogSeq; } }
	internal IEnumerable<Comment> NewestFirst { get { return rows.AsEnumerable().Reverse(); } }

	internal SuikaLogState(string profile) {
		this.profile = profile;
		// Trailing separators are trimmed and the path is upper-cased before hashing, so "C:\p\"
		// and "c:\P" give the same scope.
		scope = Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(profile).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant()));
		prefs = new Preferences();
		// The loop stops at the first file that loads; a failed main file sets an error and the
		// backup is tried next.
		foreach (string name in new[] { FileName, BackupName }) {
			string path = Path.Combine(profile, name);
			if (!File.Exists(path)) continue;
			try {
				if (new FileInfo(path).Length > 2097152) throw new InvalidDataException();
				var stored = Json.Codec().Deserialize<Preferences>(File.ReadAllText(path));
				// Files with missing collections or more than 1000 mutes are treated as corrupt,
				// like unreadable ones.
				if (stored == null || stored.Aliases == null || stored.Muted == null || stored.Muted.Count > 1000) throw new InvalidDataException();
				stored.Main = WindowFields(null, stored.Main);
				if (stored.Gift != null) stored.Gift = WindowFields(stored.Main, stored.Gift);
				if (stored.Entry != null) stored.Entry = ReadEntry(stored.Entry);
				// Only keys that survive ValidKey are kept, and duplicates are removed. As a
				// result, the empty key produced for unrecognised listeners is never muted.
				stored.Muted = stored.Muted.Where(ValidKey).Distinct(StringComparer.Ordinal).ToList();
				stored.Aliases = stored.Aliases.Where(p => ValidKey(p.Key) && p.Value != null).ToDictionary(p => p.Key, p => Clean(p.Value, 80), StringComparer.Ordinal);
				prefs = stored;
				if (name == BackupName) storageError = "前回保存できたログ設定を使用しています。";
				break;
			} catch (Exception ex) {
				// Only I/O, format and validation failures are absorbed; any other exception
				// escapes the constructor.
				if (!IsDataError(ex)) throw;
				storageError = "このPCのログ設定を読み込めませんでした。";
			}
		}
	}

	private static bool IsDataError(Exception ex) {
		return ex is IOException || ex is InvalidDataException || ex is ArgumentException || ex is InvalidOperationException || ex is FormatException || ex is OverflowException || ex is UnauthorizedAccessException;
	}

	private static string Hash(byte[] value) {
		using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant();
	}

	/// <summary>
	/// Control characters and bidirectional override characters become spaces. The result is then
	/// trimmed and shortened with Json.Limit; null becomes "".
	/// </summary>
	private static string Clean(string value, int length) {
		return Json.Limit(Regex.Replace(value ?? "", "[\\x00-\\x1f\\x7f-\\x9f\\u202a-\\u202e\\u2066-\\u2069]", " ").Trim(), length);
	}

	internal static string ImageUrl(string value) {
		Uri uri;
		// Returns "" unless the value is an absolute https URL on the default port with no user
		// info and at most 3200 characters.
		if (string.IsNullOrEmpty(value) || value.Length > 3200 || !Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || !uri.IsDefaultPort || uri.UserInfo.Length != 0) return "";
		// Gift images with a 24-hex-digit name under the gift cache path on these two hosts pass
		// unchanged; everything else is decided by InlineEmotes.ImageUrl.
		bool gift = (uri.Host == "mc.cylavik.jp" || uri.Host == "suika.cylavik.jp") && Regex.IsMatch(uri.AbsolutePath, "^/assets/cache/gifts/[a-f0-9]{24}\\.(png|webp|jpe?g)$", RegexOptions.IgnoreCase);
		return gift ? uri.AbsoluteUri : InlineEmotes.ImageUrl(value);
	}

	/// <summary>
	/// Matches the platform's Name or Id case-insensitively and returns its Id. "unknown" makes Key
	/// return "".
	/// </summary>
	private static string Source(Comment c) {
		if (string.Equals(c.Source, "youtube", StringComparison.OrdinalIgnoreCase)) return "youtube";
		foreach (var p in LivePlatform.All) if (string.Equals(c.Source, p.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(c.Source, p.Id, StringComparison.OrdinalIgnoreCase)) return p.Id;
		return "unknown";
	}

	private static string Key(string source, string raw) {
		string id = (raw ?? "").Trim();
		if (source == "tiktok") id = id.TrimStart('@').ToLowerInvariant();
		if (id.Length == 0 || id.Length > 200) return "";
		switch (source) {
		case "tiktok":
		case "youtube":
			// Placeholder ids such as "null" or "0" are rejected, so different anonymous viewers
			// do not share one key.
			if (!Regex.IsMatch(id, "\\A[A-Za-z0-9._:-]+\\z") || Regex.IsMatch(id, "\\A(unknown|undefined|null|0)\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return "";
			break;
		case "twitch":
			if (!Regex.IsMatch(id, "\\A[A-Za-z0-9_]{1,25}\\z")) return "";
			id = id.ToLowerInvariant();
			break;
		case "twitcasting":
			if (!Regex.IsMatch(id, "\\A(?:[A-Za-z]{1,3}:)?[A-Za-z0-9_][A-Za-z0-9_.-]{0,99}\\z")) return "";
			break;
		case "nicolive":
			if (!Regex.IsMatch(id, "\\A[1-9][0-9]{0,19}\\z")) return "";
			break;
		default: return "";
		}
		return source + ":" + id;
	}

	private static string Key(Comment c) { return Key(Source(c), c.ListenerId); }

	/// <summary>
	/// A key is valid only if rebuilding it gives the same string. "twitch:Abc" fails because Key
	/// lowercases it to "twitch:abc".
	/// </summary>
	private static bool ValidKey(string key) {
		if (string.IsNullOrEmpty(key)) return false;
		int split = key.IndexOf(':');
		return split > 0 && Key(key.Substring(0, split), key.Substring(split + 1)) == key;
	}

	internal bool IsMuted(Comment c) { return prefs.Muted.Contains(Key(c)); }
	internal string DisplayName(Comment c) {
		string alias;
		// An empty alias falls back to the platform name.
		return prefs.Aliases.TryGetValue(Key(c), out alias) && alias != "" ? alias : c.Name;
	}

	internal void Accept(Comment c) {
		if (c == null) return;
		// Seqs that are missing, repeated, out of order or too large are replaced with the next
		// counter value. With sequence 10, LogSeq 0 becomes 11, while LogSeq 15 is kept and sets
		// sequence to 15.
		if (c.LogSeq <= sequence || c.LogSeq > 9007199254740991L) c.LogSeq = ++sequence;
		else sequence = c.LogSeq;
		string key = Key(c);
		if (key != "" && !c.IsPin) {
			// Day number since the Unix epoch. A fixed fraction of a day is added before flooring,
			// which moves the day boundary away from UTC midnight.
			int day = (int)Math.Floor((c.Received.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalDays + 0.375);
			int previous;
			// A first visit is flagged only for live comments while the log is not full. Once rows
			// start to expire, an unseen key might belong to a listener whose older rows were
			// dropped.
			if (!visitDays.TryGetValue(key, out previous)) { if (!c.History && rows.Count < 100) c.VisitDays = 0; }
			else if (day > previous && !c.History) c.VisitDays = day - previous;
			// Max keeps the newest day even when history comments arrive out of order.
			visitDays[key] = Math.Max(day, previous);
		}
		rows.Add(c);
		// Drops the oldest row and forgets its listener's visit day unless another remaining row
		// shares the key.
		if (rows.Count > 100) {
			string expired = Key(rows[0]);
			rows.RemoveAt(0);
			if (expired != "" && !rows.Any(r => Key(r) == expired)) visitDays.Remove(expired);
		}
	}

	/// <summary>
	/// Accepts only boxed numeric types, so a JSON string such as "50" throws. In-range values are
	/// rounded half up, so 49.6 becomes 50.
	/// </summary>
	private static int Number(object val, int min, int max, string message) {
		if (!(val is int || val is long || val is double || val is decimal)) throw new ArgumentException(message);
		double d = Convert.ToDouble(val, CultureInfo.InvariantCulture);
		if (double.IsNaN(d) || double.IsInfinity(d) || d < min || d > max) throw new ArgumentException(message);
		return (int)Math.Floor(d + 0.5);
	}

	private static bool Flag(Dictionary<string, object> source, string key, bool fallback) {
		if (source == null || !source.ContainsKey(key)) return fallback;
		if (!(source[key] is bool)) throw new ArgumentException("設定値を確認してください。");
		return (bool)source[key];
	}

	/// <summary>
	/// Copies previous, or the defaults when previous is null, and overlays the recognised keys
	/// from input. Unknown keys are ignored, and an invalid value throws before anything is
	/// returned. x and y have no default and appear only once set.
	/// </summary>
	private static Dictionary<string, object> WindowFields(Dictionary<string, object> previous, Dictionary<string, object> input) {
		var next = previous != null ? new Dictionary<string, object>(previous) : new Dictionary<string, object> { { "alwaysOnTop", false }, { "locked", false }, { "opacity", 100 }, { "backgroundOpacity", 100 }, { "textOpacity", 100 }, { "textOutline", false }, { "theme", "dark" }, { "fontSize", 18 }, { "width", 480 }, { "height", 680 } };
		if (input == null) return next;
		foreach (string key in new[] { "alwaysOnTop", "locked", "textOutline" }) if (input.ContainsKey(key)) next[key] = Flag(input, key, false);
		if (input.ContainsKey("theme")) {
			string theme = input["theme"] as string;
			if (theme != "dark" && theme != "light") throw new ArgumentException("表示モードを確認してください。");
			next["theme"] = theme;
		}
		foreach (string key in new[] { "opacity", "backgroundOpacity", "textOpacity", "fontSize", "width", "height", "x", "y" }) {
			if (!input.ContainsKey(key)) continue;
			bool position = key == "x" || key == "y", size = key == "width" || key == "height";
			// Ranges are x and y -30000..30000, width 340..2000, height 300..2000, fontSize
			// 12..36, opacity 25..100, and the other opacities 0..100.
			int min = position ? -30000 : size ? (key == "width" ? 340 : 300) : key == "fontSize" ? 12 : key == "opacity" ? 25 : 0;
			int max = position ? 30000 : size ? 2000 : key == "fontSize" ? 36 : 100;
			next[key] = Number(input[key], min, max, "表示サイズを確認してください。");
		}
		return next;
	}

	internal Dictionary<string, object> Settings(string window) {
		// The gift window uses the main window's settings until it has its own.
		var settings = WindowFields(null, window == "gift" ? prefs.Gift ?? prefs.Main : prefs.Main);
		settings["separateWindows"] = Separate;
		settings["entryNotifications"] = prefs.EntryNotifications;
		return settings;
	}

	/// <summary>
	/// Expects a key containing ':'; only validated keys reach it.
	/// </summary>
	private static object Metadata(string key, string name, string alias) {
		int split = key.IndexOf(':');
		return new { key, source = key.Substring(0, split), id = key.Substring(split + 1), name, alias };
	}

	private object Row(Comment c) {
		string key = Key(c), id = key == "" ? "" : key.Substring(key.IndexOf(':') + 1);
		string prefix = c.IsPin ? "【ピン留め】" : "";
		var parts = InlineEmotes.Parts(c, prefix);
		string lineText = EmoteText.Transform(c, new Dictionary<string, string>(), true);
		int? quantity = c.GiftQuantity, unit = c.GiftUnitCoins;
		// A comparison with null is false, so a missing quantity stays null; a present quantity
		// outside 1..1,000,000 is dropped.
		if (quantity < 1 || quantity > 1000000) quantity = null;
		if (unit < 0) unit = null;
		object visit = null;
		// VisitDays 0 means first visit; a positive value means days since the last visit.
		if (c.VisitDays == 0) visit = new { first = true }; else if (c.VisitDays.HasValue) visit = new { days = c.VisitDays.Value };
		// The total is computed as long, so 1,000,000 gifts at a large unit price cannot overflow
		// int.
		return new {
			seq = c.LogSeq, kind = c.IsGift ? "gift" : "comment", eventId = c.Id ?? "", source = Source(c), listenerKey = key, listenerId = id,
			name = Clean(c.Name, 200), time = new DateTimeOffset(c.Received).ToUnixTimeMilliseconds(), text = prefix + lineText,
			parts, avatarUrl = ImageUrl(c.AvatarUrl), giftImageUrl = c.IsGift ? ImageUrl(c.GiftImageUrl) : "",
			giftName = c.IsGift ? Clean(c.GiftName ?? c.Text, 160) : "",
			quantity = c.IsGift ? quantity : (int?)null,
			giftQuantity = c.IsGift ? quantity : (int?)null,
			giftUnitCoins = c.IsGift ? unit : (int?)null,
			giftTotalCoins = c.IsGift && unit.HasValue && quantity.HasValue ? (long?)unit.Value * quantity.Value : (long?)null,
			visit
		};
	}

	/// <summary>
	/// The gift window always shows gifts. The main window shows only comments when windows are
	/// separate, and everything otherwise.
	/// </summary>
	private string View(string window) { return window == "gift" ? "gift" : Separate ? "comment" : "all"; }
	/// <summary>
	/// Evaluates as (view == "gift") == c.IsGift, so the "comment" view shows only non-gifts.
	/// </summary>
	private bool VisibleIn(Comment c, string view) { return view == "all" || view == "gift" == c.IsGift; }

	internal object Changes(string window, long after) {
		string view = View(window);
		// Returns rows newer than the caller's last seq. The page can compare oldest with its own
		// entries to detect rows that expired in between.
		return new { type = "entries", scope, oldest = Oldest, entries = rows.Where(c => c.LogSeq > after && VisibleIn(c, view)).Select(Row).ToArray() };
	}

	private object State(string window) {
		string view = View(window);
		return new { scope, open = true, mutesReady = true, error = storageError, view, settings = Settings(window),
			muted = prefs.Muted.Select(k => Metadata(k, "", "")).ToArray(),
			aliases = prefs.Aliases.Select(k => Metadata(k.Key, "", k.Value)).ToArray(),
			entries = rows.Where(c => VisibleIn(c, view)).Select(Row).ToArray() };
	}

	private Dictionary<string, string> Voices() { return VoiceChoices != null ? VoiceChoices() : new Dictionary<string, string>(); }

	/// <summary>
	/// Rebuilds a complete entry-action map from stored data, starting from defaults. Levels must
	/// be 1..999, and the mode becomes "recording" only when stored that way. A recording is kept
	/// only if its file name has the hashed form Clip produces.
	/// </summary>
	private static Dictionary<string, object> ReadEntry(Dictionary<string, object> stored) {
		var next = new Dictionary<string, object> { { "sound", false }, { "speak", false }, { "mode", "text" }, { "voice", "" }, { "text", "〇〇さん、いらっしゃい！" }, { "recording", null }, { "minGifter", null }, { "minMember", null }, { "dailySuper", false } };
		if (stored == null) return next;
		foreach (string key in new[] { "sound", "speak", "dailySuper" }) next[key] = Flag(stored, key, false);
		foreach (string key in new[] { "minGifter", "minMember" }) if (Json.Get(stored, key) != null) next[key] = Number(stored[key], 1, 999, "入室条件のレベルが不正です。");
		if (Json.Get(stored, "mode") as string == "recording") next["mode"] = "recording";
		if (Json.Get(stored, "voice") is string) next["voice"] = Clean((string)stored["voice"], 160);
		if (Json.Get(stored, "text") is string) next["text"] = Json.Limit((string)stored["text"], 160);
		Dictionary<string, object> clip = Json.Map(Json.Get(stored, "recording"));
		if (clip != null && ValidClipFile(Json.Get(clip, "file") as string)) next["recording"] = new Dictionary<string, object> { { "file", clip["file"] }, { "name", Clean(Json.Get(clip, "name") as string, 120) } };
		return next;
	}

	/// <summary>
	/// 64 lowercase hex digits match the SHA-256 hex name that Clip assigns.
	/// </summary>
	private static bool ValidClipFile(string name) { return name != null && Regex.IsMatch(name, "\\A[a-f0-9]{64}\\.(mp3|wav|ogg)\\z"); }

	/// <summary>
	/// Edits a deep copy made by a serialize round trip, so an edit that throws leaves prefs
	/// untouched. When the main file exists, the backup receives the previous content before the
	/// main file is replaced; prefs changes only after both writes return.
	/// </summary>
	private void Edit(Action<Preferences> edit) {
		string original = Json.Codec().Serialize(prefs);
		var draft = Json.Codec().Deserialize<Preferences>(original);
		edit(draft);
		byte[] data = Encoding.UTF8.GetBytes(Json.Codec().Serialize(draft));
		if (data.Length > 2097152) throw new ArgumentException("このPCのリスナー設定が保存上限に達しました。");
		ToolSettings.Write(profile, BackupName, File.Exists(Path.Combine(profile, FileName)) ? Encoding.UTF8.GetBytes(original) : data);
		ToolSettings.Write(profile, FileName, data);
		prefs = draft;
		storageError = "";
	}

	/// <summary>
	/// Decodes the upload, checks the audio signature against the extension and stores it under the
	/// hash of its content, so identical uploads share one file. created is set only when a new
	/// file was written, so the caller can remove it on failure.
	/// </summary>
	private Dictionary<string, object> Clip(Dictionary<string, object> upload, out string created) {
		created = null;
		string name = Path.GetFileName(Json.Get(upload, "name") as string ?? "");
		string base64 = Json.Get(upload, "base64") as string;
		if (string.IsNullOrEmpty(base64) || base64.Length > 11184812 || name.Length == 0) throw new ArgumentException("音声は8MB以下のMP3・WAV・OGGを選んでください。");
		byte[] data = Convert.FromBase64String(base64);
		string extension = Path.GetExtension(name).ToLowerInvariant();
		string head = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 12));
		// An MP3 passes with an ID3 tag or with frame-sync bits: a first byte of 255 and the top
		// three bits of the second byte set.
		bool signature = (extension == ".wav" && head.StartsWith("RIFF") && head.EndsWith("WAVE")) || (extension == ".ogg" && head.StartsWith("OggS")) || (extension == ".mp3" && (head.StartsWith("ID3") || (data.Length > 1 && data[0] == 255 && (data[1] & 224) == 224)));
		if (data.Length > 8388608 || !signature) throw new ArgumentException("ファイル形式を確認してください（MP3・WAV・OGG）。");
		string file = Hash(data) + extension;
		string directory = Path.Combine(profile, "entry-sounds"), path = Path.Combine(directory, file);
		if (!File.Exists(path)) { ToolSettings.Write(directory, file, data); created = path; }
		return new Dictionary<string, object> { { "file", file }, { "name", Clean(name, 120) } };
	}

	private void EntrySave(Dictionary<string, object> input) {
		string mode = Json.Get(input, "mode") as string, voice = Json.Get(input, "voice") as string, text = Json.Get(input, "text") as string;
		// The voice must be "" or an id currently offered by VoiceChoices.
		if (input == null || !(Json.Get(input, "sound") is bool) || !(Json.Get(input, "speak") is bool) || text == null || text.Length > 160 || (mode != "text" && mode != "recording") || (voice == null || (voice != "" && !Voices().ContainsKey(voice)))) throw new ArgumentException("入室アクションの設定を確認してください。");
		var next = ReadEntry(prefs.Entry);
		foreach (string key in new[] { "sound", "speak", "dailySuper" }) next[key] = Flag(input, key, (bool)next[key]);
		// Levels must be integers or null; null clears the limit. Keys that are absent keep their
		// stored values.
		foreach (string key in new[] { "minGifter", "minMember" }) if (input.ContainsKey(key)) { object val = input[key]; if (val != null && !(val is int || val is long)) throw new ArgumentException("レベルは1～999の整数か空欄にしてください。"); next[key] = val == null ? null : (object)Number(val, 1, 999, "レベルは1～999の整数か空欄にしてください。"); }
		next["mode"] = mode; next["voice"] = voice; next["text"] = text.Trim();
		Dictionary<string, object> upload = Json.Map(Json.Get(input, "upload")), previous = Json.Map(next["recording"]);
		string previousFile = Json.Get(previous, "file") as string, createdFile = null;
		try {
			if (upload != null) next["recording"] = Clip(upload, out createdFile);
			// Speaking needs non-blank text in text mode or a stored recording in recording mode.
			if ((bool)next["speak"] && (mode == "text" ? text.Trim() == "" : next["recording"] == null)) throw new ArgumentException("あいさつ文または録音ファイルを指定してください。");
			Edit(p => p.Entry = next);
		} catch { if (createdFile != null) File.Delete(createdFile); throw; }
		string currentFile = Json.Get(Json.Map(next["recording"]), "file") as string;
		// The old clip is deleted only after the save succeeds and only if it was replaced. Delete
		// errors are ignored because the settings are already saved.
		if (ValidClipFile(previousFile) && previousFile != currentFile) { try { File.Delete(Path.Combine(profile, "entry-sounds", previousFile)); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
	}

	/// <summary>
	/// "state" needs no scope, so the page can learn the scope; every other action must echo it.
	/// </summary>
	internal object Handle(Dictionary<string, object> cmd, string window, Action<Comment> speech) {
		string action = Json.Get(cmd, "action") as string;
		if (action == "state") return State(window);
		if (Json.Get(cmd, "scope") as string != scope) throw new InvalidOperationException("アカウントが変わりました。開き直してください。");
		var values = Json.Map(Json.Get(cmd, "values"));
		switch (action) {
		case "settings":
			if (values == null) throw new ArgumentException("設定値を確認してください。");
			Edit(p => {
				var target = window == "gift" ? p.Gift ?? p.Main : p.Main;
				var next = WindowFields(target, values);
				if (window == "gift") p.Gift = next; else p.Main = next;
				p.SeparateWindows = Flag(values, "separateWindows", p.SeparateWindows);
				p.EntryNotifications = Flag(values, "entryNotifications", p.EntryNotifications);
			});
			return State(window);
		case "listener": case "mute-add":
			string alias = null, key;
			bool muted;
			if (action == "mute-add") {
				string rawId = (Json.Get(cmd, "id") as string ?? "").Trim(), source = Json.Get(cmd, "source") as string;
				// Platform-specific input checks run before Key, which is more lenient for these
				// sources.
				if (source == "youtube" && !Regex.IsMatch(rawId, "\\AUC[A-Za-z0-9_-]{22}\\z")) throw new ArgumentException("YouTubeのチャンネルIDを入力してください。");
				if (source == "tiktok" && !Regex.IsMatch(rawId, "\\A@?[A-Za-z0-9._]{1,200}\\z")) throw new ArgumentException("TikTokのIDを入力してください。");
				if (source == "twitch" && rawId.StartsWith("@", StringComparison.Ordinal)) rawId = rawId.Substring(1);
				key = Key(source, rawId); muted = true;
				if (key == "") throw new ArgumentException("リスナーIDを確認してください。");
			} else {
				key = Json.Get(cmd, "key") as string;
				alias = Json.Get(cmd, "alias") as string;
				if (!ValidKey(key) || alias == null || alias.Length > 80 || !(Json.Get(cmd, "muted") is bool)) throw new ArgumentException("リスナー設定を確認してください。");
				// Editing is limited to listeners still in the log or already stored as muted or
				// aliased.
				if (!rows.Any(c => Key(c) == key) && !prefs.Muted.Contains(key) && !prefs.Aliases.ContainsKey(key)) throw new ArgumentException("リスナーが見つかりません。");
				muted = (bool)cmd["muted"];
			}
			Edit(p => {
				// Removing first and re-adding prevents duplicate entries and lets the same call
				// unmute.
				p.Muted.Remove(key);
				// The limit matches the 1000-mute check applied when the file is loaded.
				if (muted) { if (p.Muted.Count >= 1000) throw new ArgumentException("ミュートは1,000件までです。"); p.Muted.Add(key); }
				if (alias != null) { string clean = Clean(alias, 80); if (clean == "") p.Aliases.Remove(key); else p.Aliases[key] = clean; }
			});
			return State(window);
		case "entry-action-state":
			return new { settings = ReadEntry(prefs.Entry), voices = Voices().Select(v => new { id = v.Key, name = v.Value }).ToArray() };
		case "entry-action-save":
			EntrySave(values);
			return new { settings = ReadEntry(prefs.Entry) };
		case "refresh":
			return State(window);
		case "speech-test":
			object seqValue = Json.Get(cmd, "seq");
			long seq;
			// Only integral JSON numbers are accepted as a seq.
			if (!(seqValue is int || seqValue is long) || !long.TryParse(seqValue.ToString(), out seq)) throw new ArgumentException("コメントを選択してください。");
			// Only non-gift rows still in the log and not muted can be spoken.
			Comment row = rows.FirstOrDefault(c => c.LogSeq == seq && !c.IsGift);
			if (row == null || IsMuted(row) || speech == null) throw new ArgumentException("現在の設定ではこのコメントを読み上げられません。");
			speech(row);
			return new { ok = true };
		default:
			throw new ArgumentException("未対応の操作です。");
		}
	}

	/// <summary>
	/// Serialized with Json.Codec as public fields; Main, Gift and Entry hold raw JSON maps that
	/// the loaders normalise.
	/// </summary>
	private sealed class Preferences {
		public Dictionary<string, object> Main, Gift, Entry;
		public bool SeparateWindows;
		public bool EntryNotifications = true;
		public Dictionary<string, string> Aliases = new Dictionary<string, string>();
		public List<string> Muted = new List<string>();
	}
}
}
