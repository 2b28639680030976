/*
 * Validates imported voice-pack WAV files, stores the accepted ones under the profile's "voices"
 * folder named by their SHA-256, lists them back, and deletes them together with their feature
 * files. Read loads a size-bounded file into memory. Decode walks the RIFF chunks, checks the PCM
 * format and the embedded JSON metadata, rebuilds a canonical WAV to compare against the stated
 * digest, and returns a Voice whose Id is the hash of the whole file. Import must be given the Id
 * from an earlier Inspect, so only the bytes the user confirmed get written. List and Forget
 * accept only files whose name equals that hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CylaVik.Reader {
    // 声パックの受取口。入力はすべて攻撃者が作れるため、必ずfail closedで検証する。
    internal sealed class Library {
        private readonly string dir;
        /// <summary>
        /// The folder is only created by Import, so List and Forget must cope with it being absent.
        /// </summary>
        internal Library(string profile) { dir = Path.Combine(profile, "voices"); }

        /// <summary>
        /// Returns 64 lowercase hex characters; this is used both for the metadata digest and for
        /// voice Ids.
        /// </summary>
        private static string Sha(byte[] data) {
            using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Every check throws the same InvalidDataException and user message, so callers cannot
        /// tell which rule failed.
        /// </summary>
        private static void Require(bool ok) { if (!ok) throw new InvalidDataException("音声ラボで書き出した有効な声パック（WAV）を選んでください。"); }

        private static byte[] Read(string file) {
            using (FileStream s = File.OpenRead(file)) {
                // 44 bytes is the smallest canonical WAV. The 3,000,000-byte cap keeps the int
                // cast below in range and still fits 30 s at 48000 Hz (2,880,000 data bytes).
                Require(s.Length >= 44 && s.Length <= 3000000);
                using (BinaryReader r = new BinaryReader(s)) return r.ReadBytes((int)s.Length);
            }
        }
        // 信頼してよいのは決定的なワイヤバイト列（再線形化したWAV）だけ。
        // RIFFの全チャンク境界が終点に一致し、fmt/data/h3vpが各1件あることを検証する。
        // それ以外のチャンクは読み飛ばす。
        private static Voice Decode(byte[] b) {
            // The RIFF size field must equal the file length minus 8, so bytes after the declared
            // RIFF body are rejected.
            Require(b.Length >= 44 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF" && BitConverter.ToUInt32(b, 4) == (uint)(b.Length - 8) && Encoding.ASCII.GetString(b, 8, 4) == "WAVE");
            var ch = new Dictionary<string, ArraySegment<byte>>();
            int p = 12;
            while (p < b.Length) {
                Require(p <= b.Length - 8);
                int n = BitConverter.ToInt32(b, p + 4);
                // Comparing n with b.Length - offset avoids int overflow. Odd chunks carry one pad
                // byte, which must also lie inside the file: p=12, n=17 gives offset 20 and a next
                // p of 38.
                int offset = p + 8; Require(n >= 0 && n <= b.Length - offset && offset + n + (n & 1) <= b.Length);
                string id = Encoding.ASCII.GetString(b, p, 4);
                // Any chunk id other than these three is skipped, but a second fmt, data or h3vp
                // chunk is rejected.
                if (id == "fmt " || id == "data" || id == "h3vp") { Require(!ch.ContainsKey(id)); ch[id] = new ArraySegment<byte>(b, offset, n); }
                p = offset + n + (n & 1);
            }
            Require(ch.ContainsKey("fmt ") && ch.ContainsKey("data") && ch.ContainsKey("h3vp"));
            var fmt = ch["fmt "]; var data = ch["data"]; var meta = ch["h3vp"];
            // fmt needs at least 16 bytes because fields up to offset 14 are read.
            Require(meta.Count <= 10000 && fmt.Count >= 16);
            // At 16000 Hz the data chunk must be 96,000 to 960,000 bytes (3 to 30 s at 2 bytes per
            // sample), the byte rate must be 32,000 and the block align 2.
            int fo = fmt.Offset, rate = BitConverter.ToInt32(b, fo + 4);
            // 16bitモノラルPCMで、長さは3秒以上30秒以下だけを受理する。
            Require(BitConverter.ToInt16(b, fo) == 1 && BitConverter.ToInt16(b, fo + 2) == 1
                && rate >= 16000 && rate <= 48000 && BitConverter.ToInt32(b, fo + 8) == rate * 2
                && BitConverter.ToInt16(b, fo + 12) == 2 && BitConverter.ToInt16(b, fo + 14) == 16
                && data.Count % 2 == 0 && data.Count >= rate * 6 && data.Count <= rate * 60);
            // The strict UTF-8 decoder throws on malformed bytes instead of substituting them.
            var m = Json.Map(Json.Codec().DeserializeObject(new UTF8Encoding(false, true).GetString(b, meta.Offset, meta.Count)));
            Require(Json.Get(m, "format") as string == "CylaVikVoice" && Json.Get(m, "version") is int && (int)m["version"] == 1);
            // A missing or non-string name or transcript becomes empty and then fails the length
            // check.
            string name = (Json.Get(m, "name") as string ?? "").Trim();
            string transcript = (Json.Get(m, "transcript") as string ?? "").Trim();
            Require(name.Length > 0 && name.Length <= 60 && transcript.Length > 0 && transcript.Length <= 1000);
            using (MemoryStream body = new MemoryStream()) {
                using (BinaryWriter o = new BinaryWriter(body)) {
                    // 36 is 4 for "WAVE", plus 8+16 for the fmt chunk, plus 8 for the data header.
                    // Only the first 16 fmt bytes and the audio go in, so skipped chunks do not
                    // affect the digest.
                    o.Write(Encoding.ASCII.GetBytes("RIFF")); o.Write(36 + data.Count); o.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); o.Write(16);
                    o.Write(b, fo, 16); o.Write(Encoding.ASCII.GetBytes("data")); o.Write(data.Count); o.Write(b, data.Offset, data.Count);
                    Require((Json.Get(m, "digest") as string) == Sha(body.ToArray()));
                }
            }
            var playback = Json.Map(Json.Get(m, "playback"));
            // Missing values default to pitch 0 and speed 1. A non-numeric value makes Convert
            // throw.
            double pitch = Convert.ToDouble(Json.Get(playback, "pitch") ?? 0), speed = Convert.ToDouble(Json.Get(playback, "speed") ?? 1);
            Require(pitch == Math.Truncate(pitch) && Math.Abs(pitch) <= 12 && speed >= 0.5 && speed <= 2);
            // The Id hashes the original bytes, including skipped chunks, not the rebuilt body.
            // Two files with the same audio but different extra chunks therefore get different
            // Ids.
            string hash = Sha(b);
            return new Voice { Id = hash, Hash = hash, Name = name, Transcript = transcript, Pitch = (int)pitch, Speed = speed };
        }

        internal Voice Inspect(string file) { return Decode(Read(file)); }
        // 検証を通ったバイト列だけをディスクへ書く。
        internal Voice Import(string file, string confirmedId) {
            // If the file changed since Inspect, its hash differs from confirmedId and nothing is
            // written.
            byte[] b = Read(file); Voice v = Decode(b); Require(v.Id == confirmedId);
            Directory.CreateDirectory(dir);
            v.Reference = Path.Combine(dir, v.Id + ".wav");
            // An existing file is re-hashed. A match makes the import a no-op; a mismatch throws
            // rather than overwriting it.
            if (File.Exists(v.Reference)) { Require(Sha(Read(v.Reference)) == v.Id); return v; }
            // キャッシュの肥大を防ぐため件数に上限を設ける。
            if (Directory.GetFiles(dir, "*.wav").Length >= 50) throw new InvalidOperationException("声パックの上限は50件です。");
            // The temp file sits in the same folder, so Move is a rename. The finally block
            // removes a leftover temp after a failure; after a successful move the temp no longer
            // exists and the delete does nothing.
            string temp = Path.Combine(dir, System.Guid.NewGuid().ToString("N") + ".tmp");
            try { File.WriteAllBytes(temp, b); File.Move(temp, v.Reference); } finally { File.Delete(temp); }
            return v;
        }
        internal List<Voice> List() {
            var output = new List<Voice>();
            if (!Directory.Exists(dir)) return output;
            foreach (string f in Directory.GetFiles(dir, "*.wav").Take(50)) {
                // A file whose name differs from its content hash is skipped, and Reference is set
                // to the real path.
                try { var v = Inspect(f); if (Path.GetFileNameWithoutExtension(f) != v.Id) continue; v.Reference = f; output.Add(v); }
                catch (Exception ex) { // 腐ったキャッシュは無視。ファイルは触らない。それ以外は隠さない。
                    // Only these decode and IO failures are swallowed; any other exception
                    // propagates.
                    if (!(ex is IOException || ex is ArgumentException || ex is FormatException || ex is InvalidOperationException
                        || ex is InvalidDataException || ex is OverflowException || ex is InvalidCastException)) throw;
                }
            }
            return output.OrderBy(v => v.Name).ToList();
        }

        // 消してよいのはこのライブラリが生んだ声パックと派生物だけ。
        // 保存先と一致しないパスや不正なIdは拒否する。
        internal void Forget(Voice v) {
            // Reference must match the stored path exactly, and the Id must be 64 hex digits, so
            // no separator or dot can steer the deletes out of the folder.
            if (v == null || v.Reference != Path.Combine(dir, v.Id + ".wav")
                || v.Id.Length != 64 || !v.Id.All(Uri.IsHexDigit))
                throw new ArgumentException();
            // The features folder is a sibling of "voices" under the profile. File.Delete ignores
            // missing files, so absent derivatives are fine.
            string features = Path.Combine(Path.GetDirectoryName(dir), "voice-features");
            if (Directory.Exists(features))
                foreach (string kind in new[] { "icl", "xvector" })
                    File.Delete(Path.Combine(features, v.Id + "." + kind + ".safetensors"));
            File.Delete(v.Reference);
        }
    }
}
