/*
 * Holds the reader settings and round-trips them as JSON. Load ignores files of 64 KiB or more,
 * pulls out Design, pitch, speed and the audio device fields to validate them separately, converts
 * the rest to Prefs, and keeps the result only if engine, volume and Selected are in range. Any
 * exception or rejected value yields defaults. Save writes a temp file and then swaps it in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace CylaVik.Reader {
    internal sealed class Prefs {
        internal const int MinPitch = -12, MaxPitch = 12;
        /// <summary>
        /// Speed is in percent, so 50 to 200 means half to double speed.
        /// </summary>
        internal const int MinSpeed = 50, MaxSpeed = 200;
        public string TikTokBrowserUser { get; set; }
        public string BrowserPlatformId { get; set; }
        public Dictionary<string, string> BrowserRooms { get; set; }
        public List<LiveTargetSettings> ExtraLiveSlots { get; set; }
        public int Engine { get; set; }
        public string[] Selected { get; set; }
        public bool Enabled { get; set; }
        public int Volume { get; set; }
        public bool NameFirst { get; set; }
        // 声パックの話し方の既定値（0〜3）。声パックごとの値は VoiceModes に持つ。
        public int LabMode { get; set; }
        public int PitchSemitones { get; set; }
        public int SpeedPercent { get; set; }
        public string AudioOutputDeviceId { get; set; }
        public string AudioOutputDeviceName { get; set; }
        // 声パックのIdごとの話し方。
        public Dictionary<string, int> VoiceModes { get; set; }
        public Appearance Design { get; set; }

        internal int ModeFor(string id) {
            int v;
            // A null dictionary, missing id or stored value outside 0..3 falls back to LabMode
            // clamped into 0..3, e.g. 5 gives 3 and -1 gives 0.
            if (VoiceModes == null || !VoiceModes.TryGetValue(id, out v) || v < 0 || v > 3)
                return Math.Max(0, Math.Min(3, LabMode));
            return v;
        }
        internal void SetMode(string id, int n) {
            if (VoiceModes == null) VoiceModes = new Dictionary<string, int>();
            // Values are stored unchecked; ModeFor ignores out-of-range ones later.
            VoiceModes[id] = n;
        }

        /// <summary>
        /// Selected starts as three null slots, which Load also requires.
        /// </summary>
        public Prefs() { Selected = new string[3]; Enabled = true; Volume = 85; Design = new Appearance(); LabMode = 3; SpeedPercent = 100; AudioOutputDeviceId = ""; AudioOutputDeviceName = ""; }

        private static int TakeAdjustment(Dictionary<string, object> values, string key, int min, int max, int fallback) {
            object v; if (!values.TryGetValue(key, out v)) return fallback;
            // The key is removed so ConvertToType never sees it. A non-int or out-of-range value
            // gives the fallback, e.g. SpeedPercent 250 gives 100.
            values.Remove(key); return v is int && (int)v >= min && (int)v <= max ? (int)v : fallback;
        }
        private static string TakeString(Dictionary<string, object> values, string key) {
            object v; if (!values.TryGetValue(key, out v)) return "";
            values.Remove(key); return v is string ? AudioOutput.Normalize((string)v) : "";
        }
        internal static Prefs Load(string f) {
            try {
                if (File.Exists(f) && new FileInfo(f).Length < 65536) {
                    // JSON that does not map to an object gives defaults.
                    var codec = Json.Codec(); var raw = Json.Map(codec.DeserializeObject(File.ReadAllText(f))); if (raw == null) return new Prefs();
                    // Design is read on its own and only attached to an accepted result.
                    Appearance design = Appearance.Read(Json.Get(raw, "Design")); raw.Remove("Design");
                    int pitch = TakeAdjustment(raw, "PitchSemitones", MinPitch, MaxPitch, 0);
                    int speed = TakeAdjustment(raw, "SpeedPercent", MinSpeed, MaxSpeed, 100);
                    string audioId = TakeString(raw, "AudioOutputDeviceId"), audioName = TakeString(raw, "AudioOutputDeviceName");
                    // Mono's ConvertToType cannot fill arrays from parsed JSON, so the rest goes
                    // back through text.
                    var loaded = codec.Deserialize<Prefs>(codec.Serialize(raw));
                    // unknown or malformed enum/list fields must not brick later startups.
                    if (loaded != null) { loaded.PitchSemitones = pitch; loaded.SpeedPercent = speed; loaded.AudioOutputDeviceId = audioId; loaded.AudioOutputDeviceName = audioName; }
                    // A file without LabMode gets 0, whereas a fresh Prefs starts at 3.
                    if (loaded != null && loaded.Engine >= 0 && loaded.Engine <= 2 && loaded.Volume >= 0 && loaded.Volume <= 100 && loaded.Selected != null && loaded.Selected.Length == 3) { loaded.Design = design; if (!raw.ContainsKey("LabMode")) loaded.LabMode = 0; return loaded; }
                }
            } catch (Exception) { } return new Prefs();
        }
        // temp→Replace で原子的に。年単位の設定すべてをここに置くので、
        // 途中の電源断で半端なJSONが残って丸ごと黙って消えないようにする。
        internal void Save(string f) {
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            // The temp file sits beside the target so File.Replace and File.Move work on the same
            // volume. The finally block removes it if writing fails.
            string temp = f + "." + Guid.NewGuid().ToString("N");
            try {
                File.WriteAllText(temp, Json.Codec().Serialize(this));
                if (File.Exists(f)) File.Replace(temp, f, null);
                else File.Move(temp, f);
            } finally { File.Delete(temp); }
        }
    }
}
