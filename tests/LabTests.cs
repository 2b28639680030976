/*
 * Runs the voice library and the lab against stub tools. espeak-ng renders Japanese speech, a
 * Python script wraps it into a pack WAV, and a shell script installs a runtime folder. The tests
 * import and forget a pack, stream and generate audio, and check that a cancelled read leaves the
 * next one working. They also check that tampered packs are refused before anything is stored,
 * that worker protocol faults end a request, and how Lab.Phrases splits text. Each test instance
 * creates its temp folder in the constructor and deletes it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace CylaVik.Reader.Tests {
    public class LabTests : IDisposable {
        private readonly string temp = Path.Combine(Path.GetTempPath(), "lab-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Computed once per class load, so every test shares the same tools folder.
        /// </summary>
        private static readonly string Tools = Path.Combine(Root(), "stubs", "lab", "tools");

        public LabTests() { Directory.CreateDirectory(temp); }
        public void Dispose() { Directory.Delete(temp, true); }

        /// <summary>
        /// Climbs from the test binary's folder to the first ancestor holding stubs/lab. With none
        /// up to the root, dir becomes null and Path.Combine throws.
        /// </summary>
        private static string Root() {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "lab"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        private static void Run(string file, params string[] args) {
            // Each argument is wrapped in double quotes, so paths and Japanese text stay one
            // argument each.
            var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            // Standard output is read to the end before WaitForExit so a full pipe cannot stall
            // the child. Any non-zero exit code fails the test.
            using (Process p = Process.Start(info)) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
        }

        // A pack made by the stubs tool from espeak-ng's speech.
        private string Pack() {
            string speech = Path.Combine(temp, "speech.wav"), pack = Path.Combine(temp, "pack.wav");
            Run("espeak-ng", "-v", "ja", "-w", speech, "こんにちは、声パックのテストです。");
            // The pack gets a display name and a transcript. The library later reports that name.
            Run("python3", Path.Combine(Tools, "make_pack.py"), speech, pack, "--name", "テスト声", "--transcript", "こんにちは");
            return pack;
        }

        [Fact]
        public void ImportedPackIsListedReadThroughTheLabAndForgotten() {
            string profile = Path.Combine(temp, "profile"), runtime = Path.Combine(temp, "runtime"), features = Path.Combine(profile, "voice-features");
            Run("sh", Path.Combine(Tools, "install-runtime.sh"), runtime);
            var library = new Library(profile);
            string pack = Pack();
            Voice probe = library.Inspect(pack);
            // Import is given the Id that Inspect computed for the same file.
            library.Import(pack, probe.Id);
            Voice v = library.List().Single();
            Assert.Equal("テスト声", v.Name);
            // The stored reference is the pack copied under profile/voices and named by that Id.
            Assert.Equal(Path.Combine(profile, "voices", probe.Id + ".wav"), v.Reference);
            using (var lab = new Lab(runtime, "auto", features)) {
                // A request with true and no callback completes with null and takes the stream
                // route. Device auto resolved to cpu.
                Assert.Null(lab.Request("こんにちは。", v, "icl", true, null, CancellationToken.None).Result);
                Assert.Equal("stream", lab.LastRoute);
                Assert.Equal("cpu", lab.Device);
                var streamed = new MemoryStream();
                // The callback receives the audio in byte chunks, and together they must exceed
                // 24000 bytes.
                Assert.Null(lab.Request("テストです。", v, "xvector", false, b => streamed.Write(b, 0, b.Length), CancellationToken.None).Result);
                Assert.True(streamed.Length > 24000);
                // Generate returns a whole WAV starting with RIFF and takes the reference route.
                // The worker is still running afterwards.
                byte[] wav = lab.Generate("テストです。", v, CancellationToken.None).Result;
                Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
                Assert.Equal("reference", lab.LastRoute);
                Assert.True(lab.Running);
            }
            // The two requests left two feature files named with the voice Id, and they outlive
            // the disposed lab.
            Assert.Equal(2, Directory.GetFiles(features, probe.Id + ".*.safetensors").Length);
            // Forget drops the voice from the list and deletes its feature files too.
            library.Forget(v);
            Assert.Empty(library.List());
            Assert.Empty(Directory.GetFiles(features));
        }

        // The test's own callback, registered after the exchange's, runs first and holds the
        // cancel, so the exchange sees the cancellation before its kill registration runs.
        [Fact]
        public void ReadAfterAStoppedReadGetsAudio() {
            string runtime = Path.Combine(temp, "runtime"), pack = Pack();
            Run("sh", Path.Combine(Tools, "install-runtime.sh"), runtime);
            Voice v = new Library(temp).Inspect(pack);
            // The Voice comes from Inspect alone, with Reference pointed at the pack, so nothing
            // is imported.
            v.Reference = pack;
            using (var lab = new Lab(runtime, "cpu", Path.Combine(temp, "features")))
            using (var stop = new CancellationTokenSource())
            using (var hold = new ManualResetEventSlim()) {
                // On the first chunk the callback cancels from a pool thread and spins until the
                // cancel is visible, then throws. The read therefore ends while audio is still
                // arriving.
                var read = lab.Request("いっけんめの、よみあげです。にけんめの、よみあげです。さんけんめの、よみあげです。", v, "xvector", false, b => {
                    if (!stop.IsCancellationRequested) { ThreadPool.QueueUserWorkItem(_ => stop.Cancel()); SpinWait.SpinUntil(() => stop.IsCancellationRequested); }
                    stop.Token.ThrowIfCancellationRequested();
                }, stop.Token);
                // Token callbacks run in reverse order of registration. This one runs first and
                // blocks the pool thread that called Cancel until hold.Set.
                stop.Token.Register(() => hold.Wait());
                // ThrowsAny also accepts subclasses such as TaskCanceledException.
                Assert.ThrowsAny<OperationCanceledException>(() => read.GetAwaiter().GetResult());
                hold.Set();
                var streamed = new MemoryStream();
                // A second request on the same lab, with no token, must still stream audio.
                lab.Request("いっけんめの、よみあげです。", v, "xvector", false, b => streamed.Write(b, 0, b.Length), CancellationToken.None).Wait();
                Assert.True(streamed.Length > 0);
            }
        }

        [Theory]
        [InlineData("digest")]
        [InlineData("float")]
        [InlineData("oversize")]
        public void BadPackIsRefusedAndNothingStored(string fault) {
            string pack = Pack(), profile = Path.Combine(temp, "profile");
            // A list, so bytes can be flipped, appended or replaced in place.
            var b = new List<byte>(File.ReadAllBytes(pack));
            if (fault == "digest") b[60] ^= 1;                 // an audio byte under the digest
            if (fault == "float") b[20] = 3;                   // fmt format tag: IEEE float, not PCM
            if (fault == "oversize") {                         // a skipped chunk past the 3,000,000-byte cap
                b.AddRange(Encoding.ASCII.GetBytes("junk")); b.AddRange(BitConverter.GetBytes(3000000)); b.AddRange(new byte[3000000]);
                // After RemoveRange the list is four bytes short, so b.Count - 4 equals the final
                // length minus 8, the RIFF size. With that field corrected, the oversize chunk is
                // the only fault.
                b.RemoveRange(4, 4); b.InsertRange(4, BitConverter.GetBytes(b.Count - 4));
            }
            File.WriteAllBytes(pack, b.ToArray());
            var library = new Library(profile);
            // All three faults give the same message.
            var refused = Assert.Throws<InvalidDataException>(() => library.Inspect(pack));
            Assert.Equal("音声ラボで書き出した有効な声パック（WAV）を選んでください。", refused.Message);
            // Import refuses the same bytes as well, and no voices folder appears.
            Assert.Throws<InvalidDataException>(() => library.Import(pack, new string('0', 64)));
            Assert.False(Directory.Exists(Path.Combine(profile, "voices")));
        }

        // A runtime whose python.exe plays a worker that answers with the given frames: "ID" is
        // the request's id, "#" declares 7,000,000 bytes and sends none, and E's body is made.
        [Theory]
        [InlineData("I:wrong", "InvalidDataException")]
        [InlineData("I:ID|P:#", "InvalidDataException")]
        [InlineData("I:ID|E:", "InvalidDataException")]
        [InlineData("I:ID|X:モデルを読み込めません", "音声ラボ: モデルを読み込めません")]
        public void ProtocolFaultsEndTheRequest(string frames, string expected) {
            string runtime = Path.Combine(temp, "runtime");
            Run("sh", Path.Combine(Tools, "install-runtime.sh"), runtime);
            // Replaces the runtime's python.exe with a script. It reads the request id from the
            // first stdin line and writes each frame as a one-letter tag, a little-endian 32-bit
            // length and the body. It then blocks on stdin so the worker stays alive.
            File.WriteAllText(Path.Combine(runtime, "cpython", "python", "python.exe"), "#!/usr/bin/env python3\n" +
                "import json, struct, sys\n" +
                "id = json.loads(sys.stdin.readline())['id']\n" +
                "for f in sys.argv[-1].split('|'):\n" +
                "    body = json.dumps({'route': 'stream', 'device': 'cpu', 'elapsedMs': 1}) if f[0] == 'E' else f[2:].replace('ID', id)\n" +
                "    n = 7000000 if body == '#' else len(body.encode())\n" +
                "    sys.stdout.buffer.write(f[0].encode() + struct.pack('<i', n) + (b'' if body == '#' else body.encode()))\n" +
                "sys.stdout.flush(); sys.stdin.read()\n");
            // The frames travel as the worker's last argument, the prompt cache folder.
            using (var lab = new Lab(runtime, "cpu", frames)) {
                // A hand-built Voice: the script reads only the request id.
                var v = new Voice { Id = "v", Hash = "v", Reference = "ref.wav", Transcript = "t" };
                var failure = Assert.ThrowsAny<Exception>(() => lab.Request("テスト", v, "xvector", false, b => { }, CancellationToken.None).GetAwaiter().GetResult());
                // InvalidDataException is matched by type name, any other failure by its message.
                Assert.Equal(expected, failure is InvalidDataException ? failure.GetType().Name : failure.Message);
                // Only the X frame case leaves the lab running. The malformed frames leave it
                // stopped.
                Assert.Equal(expected.StartsWith("音声ラボ"), lab.Running);
            }
        }

        /// <summary>
        /// Cut right after the last mark inside the first 180 characters. With no mark, cut at 180:
        /// 200 あ, 。, then 10 い gives 180, then 20 + 1 + 10 = 31. A surrogate pair is never split:
        /// 179 + 😀 would straddle 180, so the cut falls at 179 and the rest is 2 + 20 = 22.
        /// </summary>
        [Theory]
        [InlineData(0, "", 0, new int[0])]
        [InlineData(180, "", 0, new[] { 180 })]
        [InlineData(99, "。", 150, new[] { 100, 150 })]
        [InlineData(120, "\n", 100, new[] { 121, 100 })]
        [InlineData(120, "、", 100, new[] { 121, 100 })]
        [InlineData(200, "。", 10, new[] { 180, 31 })]
        [InlineData(179, "😀", 20, new[] { 179, 22 })]
        public void PhrasesSplitAtTheLastMarkWithin180(int before, string mark, int after, int[] lengths) {
            string text = new string('あ', before) + mark + new string('い', after);
            string[] phrases = Lab.Phrases(text);
            Assert.Equal(lengths, phrases.Select(p => p.Length).ToArray());
            // Concatenating the phrases gives back the exact text, so no character is dropped or
            // added at a cut.
            Assert.Equal(text, string.Concat(phrases));
        }
    }
}
