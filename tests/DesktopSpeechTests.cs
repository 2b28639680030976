/*
 * Tests the desktop speech host and DesktopVoiceLibrary against voice packs written into a
 * temporary linked-account folder. The constructor builds that tree, and Dispose removes it with
 * everything the tests added. Wav and Pack write a pack made of a one-second tone and JSON
 * metadata whose sampleSha256 matches the WAV bytes. The host test installs the lab runtime with a
 * shell script and starts the program under mono with --desktop-speech and a private HOME. It then
 * sends JSON lines on stdin and parses binary frames from stdout. The theory spoils one pack in
 * one way per case, and the last fact checks how Preferred picks a voice and where Remember stores
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace CylaVik.Reader.Tests {
    public class DesktopSpeechTests : IDisposable {
        /// <summary>
        /// Pack id used by every test; the library lists the pack as "desktop:" + Id.
        /// </summary>
        private const string Id = "3f2b8c1e-5a4d-4e6f-9a7b-1c2d3e4f5a6b";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "desktop-speech-" + Guid.NewGuid().ToString("N"));
        private readonly string account, voices;

        public DesktopSpeechTests() {
            // The account folder name is 64 lower-case 'a's; the "account" case shows an
            // upper-case letter in it is refused.
            account = Path.Combine(temp, "voice-lab", new string('a', 64));
            voices = Path.Combine(account, "voices");
            Directory.CreateDirectory(voices);
        }
        public void Dispose() { Directory.Delete(temp, true); }

        // One second of a 150 Hz tone as 16-bit mono PCM at 16000 Hz.
        private static byte[] Wav() {
            // Produces 16000 samples of 8000·sin(2π·150·i/16000), each a 16-bit short split into 2
            // bytes in machine order, giving 32000 data bytes.
            var data = Enumerable.Range(0, 16000).SelectMany(i => BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 150 * i / 16000)))).ToArray();
            var w = new MemoryStream(); var b = new BinaryWriter(w);
            // The RIFF size is 36 + 32000 = 32036, which is the file length minus the 8 bytes of
            // "RIFF" and the size itself; the header totals 44 bytes.
            b.Write(Encoding.ASCII.GetBytes("RIFF")); b.Write(36 + data.Length); b.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // fmt chunk: 16 bytes long, PCM (1), mono (1), 16000 Hz, 32000 bytes per second (16000
            // × 2), block align 2, 16 bits.
            b.Write(16); b.Write((short)1); b.Write((short)1); b.Write(16000); b.Write(32000); b.Write((short)2); b.Write((short)16);
            b.Write(Encoding.ASCII.GetBytes("data")); b.Write(data.Length); b.Write(data);
            return w.ToArray();
        }

        // A pack as the Mini writes it: <id>.json beside <id>.wav.
        private void Pack(string id, string name, string extra = "") {
            File.WriteAllBytes(Path.Combine(voices, id + ".wav"), Wav());
            // The hash is taken over a fresh but identical Wav(), so it matches the file. The
            // fault cases edit the literal text "consent":true and "pitch":2, so those fragments
            // must stay as written.
            File.WriteAllText(Path.Combine(voices, id + ".json"), "{\"id\":\"" + id + "\",\"consent\":true,\"name\":\"" + name +
                "\",\"transcript\":\"こんにちは\",\"sampleSha256\":\"" + BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(Wav())).Replace("-", "").ToLowerInvariant() + "\",\"readingMode\":\"reference\",\"playback\":{\"pitch\":2,\"speed\":1.25}" + extra + "}");
        }

        private static string Root() {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "lab"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        private static string Exe => typeof(DesktopVoiceLibrary).Assembly.Location;

        private Process Start(string home) {
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" --desktop-speech") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["CYLAVIK_LINKED_VOICE_ROOT"] = account;
            return Process.Start(info);
        }

        // One frame: tag, id and payload length (little-endian here), payload; null at end of output.
        private static Tuple<char, int, byte[]> Frame(Stream s) {
            // Reads on a task so a silent stream fails after 15 seconds instead of hanging. The
            // 9-byte header holds the tag, then the id as an int32 at offset 1, then the payload
            // length at offset 5. A stream that ends inside the header gives null, and one that
            // ends inside the payload gives a null payload.
            var read = Task.Run(() => {
                byte[] Bytes(int n) { var b = new byte[n]; int got = 0, r = 1; while (got < n && (r = s.Read(b, got, n - got)) > 0) got += r; return got == n ? b : null; }
                var h = Bytes(9);
                return h == null ? null : Tuple.Create((char)h[0], BitConverter.ToInt32(h, 1), Bytes(BitConverter.ToInt32(h, 5)));
            });
            Assert.True(read.Wait(15000), "no frame");
            return read.Result;
        }

        [Fact]
        public void HostReadsThroughTheLabPackAndTheWindowAnswersAsTheCodeSays() {
            string home = Path.Combine(temp, "home"), profile = Path.Combine(home, ".local", "share", "CylaVik Comment Reader");
            // stdout is drained before WaitForExit, so a full pipe cannot stall the script.
            var install = Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(Root(), "stubs", "lab", "tools", "install-runtime.sh") + "\" \"" +
                Path.Combine(home, ".config", "tiktok-suika-overlay", "optional-modules", "voice-lab", "runtime") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            install.StandardOutput.ReadToEnd(); install.WaitForExit();
            Directory.CreateDirectory(profile);
            File.WriteAllText(Path.Combine(profile, "settings.json"), "{\"Engine\":1,\"Volume\":85,\"Selected\":[null,null,null]}");
            Pack(Id, "ミニの声");
            using (Process p = Start(home)) {
                try {
                    Stream output = p.StandardOutput.BaseStream;
                    // The host announces itself with an 'R' frame whose payload is the single byte
                    // 1.
                    var ready = Frame(output);
                    Assert.Equal('R', ready.Item1); Assert.Equal(new byte[] { 1 }, ready.Item3);
                    // A second start exits with 23 and writes nothing; a message box would hold it open.
                    using (Process second = Start(home)) { Assert.True(second.WaitForExit(10000)); Assert.Equal(23, second.ExitCode); Assert.Equal(-1, second.StandardOutput.Read()); }

                    // Writes UTF-8 bytes straight to the base stream and flushes, so each request
                    // reaches the host at once as one line.
                    void Send(string line) { var b = Encoding.UTF8.GetBytes(line + "\n"); p.StandardInput.BaseStream.Write(b, 0, b.Length); p.StandardInput.BaseStream.Flush(); }
                    // Frames of any id are kept; collection stops at the first E or X frame
                    // carrying the requested id.
                    List<Tuple<char, int, byte[]>> Until(int id) { var got = new List<Tuple<char, int, byte[]>>(); do got.Add(Frame(output)); while (!("EX".Contains(got.Last().Item1) && got.Last().Item2 == id)); return got; }
                    Send("{\"id\":1,\"op\":\"read\",\"text\":\"こんにちは、本体の声です。\"}");
                    var speech = Until(1);
                    // The lab streams 24000 Hz 16-bit PCM as P frames and ends with an empty E frame.
                    Assert.True(speech.Take(speech.Count - 1).All(f => f.Item1 == 'P' && f.Item2 == 1 && f.Item3.Length % 2 == 0));
                    // More than 24000 bytes is more than 12000 samples, or half a second at 24000
                    // Hz.
                    Assert.True(speech.Sum(f => f.Item3.Length) > 24000);
                    Assert.Equal('E', speech.Last().Item1);

                    // A read while one runs is turned down; a cancel stops the running one.
                    Send("{\"id\":2,\"op\":\"read\",\"text\":\"" + string.Concat(Enumerable.Repeat("これは止められる長い読み上げです。", 10)) + "\"}");
                    Send("{\"id\":3,\"op\":\"read\",\"text\":\"二つ目\"}");
                    Send("{\"id\":2,\"op\":\"cancel\"}");
                    // Until(2) stops at id 2's final frame, so id 3's refusal must have arrived
                    // before the stop message.
                    var answers = Until(2).Where(f => f.Item1 == 'X').Select(f => f.Item2 + ":" + Encoding.UTF8.GetString(f.Item3));
                    Assert.Equal(new[] { "3:ミニアプリで声を選択してください。", "2:読み上げを停止しました。" }, answers);

                    // An id that is not a positive integer stops all input and closes the window.
                    Send("{\"id\":0,\"op\":\"read\",\"text\":\"x\"}");
                    // A null frame means stdout closed with no partial frame pending.
                    Assert.Null(Frame(output));
                    Assert.True(p.WaitForExit(10000)); Assert.Equal(0, p.ExitCode);
                } finally { if (!p.HasExited) p.Kill(); }
            }
        }

        [Theory]
        [InlineData("none")]
        [InlineData("relative")]
        [InlineData("account")]
        [InlineData("linked")]
        [InlineData("key")]
        [InlineData("oversize")]
        [InlineData("short")]
        [InlineData("altered")]
        [InlineData("json")]
        [InlineData("utf8")]
        [InlineData("consent")]
        [InlineData("pitch")]
        [InlineData("id")]
        [InlineData("missing")]
        public void OnlyPacksPassingEveryCheckAreListed(string fault) {
            // Each case changes exactly one of these, or one file, from the valid pack.
            string key = "desktop:" + Id, root = account, json = Path.Combine(voices, Id + ".json"), wav = Path.Combine(voices, Id + ".wav");
            Pack(Id, "良い声", fault == "oversize" ? ",\"note\":\"" + new string('x', 32768) + "\"" : "");
            if (fault == "relative") root = Path.Combine("voice-lab", new string('a', 64));
            // Moving the account folder takes the pack with it, so only the upper-case letter in
            // the name differs.
            if (fault == "account") { root = Path.Combine(temp, "voice-lab", "A" + new string('a', 63)); Directory.Move(account, root); }
            // The WAV becomes a symbolic link, made with ln -s, to a file outside the voices
            // folder.
            if (fault == "linked") { File.Move(wav, Path.Combine(temp, "elsewhere.wav")); Process.Start(new ProcessStartInfo("ln", "-s \"" + Path.Combine(temp, "elsewhere.wav") + "\" \"" + wav + "\"") { UseShellExecute = false }).WaitForExit(); }
            if (fault == "key") key = "desktop:../" + Id;
            if (fault == "short") File.WriteAllBytes(wav, new byte[43]);
            // Byte 100 lies in the sample data, past the 44-byte header, so the file stays a valid
            // WAV but its hash no longer matches.
            if (fault == "altered") File.WriteAllBytes(wav, Wav().Select((b, i) => i == 100 ? (byte)(b ^ 1) : b).ToArray());
            if (fault == "json") File.WriteAllText(json, "{\"id\":\"" + Id + "\",");
            if (fault == "utf8") File.WriteAllBytes(json, File.ReadAllBytes(json).Concat(new byte[] { 0xff }).ToArray());
            if (fault == "consent") File.WriteAllText(json, File.ReadAllText(json).Replace("\"consent\":true", "\"consent\":\"true\""));
            if (fault == "pitch") File.WriteAllText(json, File.ReadAllText(json).Replace("\"pitch\":2", "\"pitch\":2.5"));
            // Substring(8) drops "desktop:". The JSON is renamed to the new id while its "id"
            // field and the WAV keep the old one.
            if (fault == "id") { key = key.Replace("3f2b", "4f2b"); File.Move(json, Path.Combine(voices, key.Substring(8) + ".json")); }
            if (fault == "missing") File.Delete(wav);
            var library = new DesktopVoiceLibrary(root, Path.Combine(temp, "profile"));
            // Every refusal is of a kind List skips, so the listing goes on without the pack.
            if (fault != "none") {
                Assert.ThrowsAny<Exception>(() => library.Get(key));
                // In the "key" case the pack itself is sound, so List still shows it; only the
                // traversal key is refused.
                Assert.Equal(fault == "key" ? 1 : 0, library.List().Count);
                return;
            }
            Voice v = library.List().Single();
            // Pitch 2 and speed 1.25 come from "playback", and DesktopMode is "icl" even though
            // readingMode is "reference".
            Assert.Equal(new object[] { key, "良い声", wav, 2, 1.25, "icl", "良い声（本体）" }, new object[] { v.Id, v.Name, v.Reference, v.Pitch, v.Speed, v.DesktopMode, v.ToString() });
        }

        [Fact]
        public void RememberedChoiceWinsThenTheGivenOneThenTheMinisSelection() {
            var library = new DesktopVoiceLibrary(account, Path.Combine(temp, "profile"));
            // A null argument with no selected.json yields null.
            Assert.Null(library.Preferred(null));
            File.WriteAllText(Path.Combine(account, "selected.json"), "{\"id\":\"" + Id + "\"}");
            // An empty argument counts as none, so the Mini's selected.json wins: "desktop:" + Id.
            Assert.Equal("desktop:" + Id, library.Preferred(""));
            Assert.Equal("given", library.Preferred("given"));
            Assert.True(library.Remember("desktop:other"));
            Assert.True(library.Remember("library-voice"));
            Assert.Equal("library-voice", library.Preferred("given"));
            // Both Remember calls wrote one file named after the account folder, so the second
            // overwrote the first.
            Assert.Equal(new[] { "linked-" + new string('a', 64) + ".txt" }, Directory.GetFiles(Path.Combine(temp, "profile")).Select(Path.GetFileName));
            // This other root has no folder on disk and no voice-lab parent, and Remember gives
            // false for it.
            Assert.False(new DesktopVoiceLibrary(Path.Combine(temp, "elsewhere", new string('a', 64)), Path.Combine(temp, "profile")).Remember("x"));
        }
    }
}
